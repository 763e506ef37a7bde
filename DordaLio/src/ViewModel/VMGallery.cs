using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using CymeTec;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using PropertyChanged;

namespace DordaLio.ViewModel
{
    /// <summary>
    /// The gallery: the example structures of the library and the recently opened files, one
    /// collection at a time; opening an item loads it as the program loads any file.
    /// </summary>
    [AddINotifyPropertyChangedInterface]
    public class VMGallery
    {
        public VMGallery()
        {
            OpenCommand = new DelegateCommand(OnOpenCommand, () => SelectedItem != null).ObservesProperty(() => SelectedItem);
        }

        public GalleryCollection[] Collections { get; } = { GalleryCollection.Example, GalleryCollection.Recent };

        [AlsoNotifyFor(nameof(Items))]
        public GalleryCollection SelectedCollection { get; set; } = GalleryCollection.Example;

        /// <summary>The files of the selected collection; the recent ones are the list that the main window keeps.</summary>
        public IList<string> Items
        {
            get
            {
                if (SelectedCollection == GalleryCollection.Recent)
                {
                    return ContainerLocator.Container.Resolve<RecentFilesManager>().Files;
                }
                return ContainerLocator.Container.Resolve<VMLibrary>().GetDescendants().Where(e => e.Path != null).Select(e => e.Path).ToList();
            }
        }

        public string SelectedItem { get; set; }

        public ICommand OpenCommand { get; }

        private void OnOpenCommand()
        {
            ContainerLocator.Container.Resolve<IEventAggregator>().GetEvent<LoadPathEvent>().Publish(SelectedItem);
        }
    }
}
