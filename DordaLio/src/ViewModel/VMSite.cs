using System;
using System.Collections.Generic;
using DordaLio.Model;
using Prism.Events;
using Prism.Ioc;
using Prism.Mvvm;

namespace DordaLio.ViewModel
{
    /// <summary>
    /// A site of a crystal as the Site Occupancy panel edits it: whether it takes part in the
    /// simulation, its occupants and whether their total is kept.
    /// </summary>
    public class VMSite : BindableBase
    {
        private readonly Action occupantsChanged;

        /// <param name="site">The site edited.</param>
        /// <param name="occupantsChanged">Called after the occupants change.</param>
        public VMSite(CDSite site, Action occupantsChanged)
        {
            Site = site;
            this.occupantsChanged = occupantsChanged;
        }

        public CDSite Site { get; }

        public string Label => Site.Label;

        /// <summary>Gets or sets whether the site takes part; a change is published as a SiteInclusionEvent.</summary>
        public bool Include
        {
            get => Site.Include;
            set
            {
                Site.Include = value;
                ContainerLocator.Container.Resolve<IEventAggregator>().GetEvent<SiteInclusionEvent>().Publish(this);
            }
        }

        public bool LockOccupancyTotal
        {
            get => Site.LockOccupancyTotal;
            set => Site.LockOccupancyTotal = value;
        }

        /// <summary>Gets or sets the occupants, edited as text through CDSiteOccupancyEditConverter.</summary>
        public List<CDSiteOccupant> Occupants
        {
            get => Site.Occupants;
            set
            {
                Site.SetOccupants(value);
                occupantsChanged();
            }
        }
    }
}
