/*
 * Contract for collector plugins; Id keys their registry values and Name is matched when
 * filtering.
 */
using System.Collections.Generic;
using Pelnotec.ONE.CardPublisher;

namespace Pelnotec.ONE.Collector
{
    public interface ICollector
    {
        string Id { get; }

        string DisplayName { get; }

        string Name { get; }

        List<CardRouting> CollectCards();

        void AfterCardsCollected();
    }
}
