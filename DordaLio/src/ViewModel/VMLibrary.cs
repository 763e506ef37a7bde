using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
using PropertyChanged;

namespace DordaLio.ViewModel
{
    /// <summary>One entry of the structure library: a folder with its entries, or a structure file.</summary>
    public class VMLibraryElement
    {
        public string Name { get; set; }

        /// <summary>The structure file; null for a folder.</summary>
        public string Path { get; set; }

        public List<VMLibraryElement> Children { get; } = new List<VMLibraryElement>();
    }

    /// <summary>
    /// The structure library that ships with the program: the structure files of the Library
    /// folder beside it, as a tree of folders and files. The library window shows it, opening a
    /// structure loads it as a file, and the internal phase-ID library is built from its files.
    /// </summary>
    [AddINotifyPropertyChangedInterface]
    public class VMLibrary
    {
        public const string FolderName = "Library";

        public VMLibrary()
        {
            string folder = System.IO.Path.Combine(VMUtils.GetExecutingPath(), FolderName);
            Elements = Directory.Exists(folder) ? ElementsIn(folder) : new List<VMLibraryElement>();
            OpenCommand = new DelegateCommand(OnOpenCommand, () => SelectedElement?.Path != null).ObservesProperty(() => SelectedElement);
        }

        /// <summary>The folders and files at the top of the library.</summary>
        public List<VMLibraryElement> Elements { get; }

        public VMLibraryElement SelectedElement { get; set; }

        /// <summary>Loads the selected structure as the program loads any file.</summary>
        public ICommand OpenCommand { get; }

        /// <summary>Every folder and file of the library, each folder before its entries.</summary>
        public IList<VMLibraryElement> GetDescendants()
        {
            var all = new List<VMLibraryElement>();
            AddWithDescendants(Elements, all);
            return all;
        }

        private static void AddWithDescendants(IEnumerable<VMLibraryElement> elements, List<VMLibraryElement> all)
        {
            foreach (VMLibraryElement element in elements)
            {
                all.Add(element);
                AddWithDescendants(element.Children, all);
            }
        }

        /// <summary>The subfolders of a folder, then its files, each sorted by name.</summary>
        private static List<VMLibraryElement> ElementsIn(string folder)
        {
            var folders = Directory.GetDirectories(folder).OrderBy(d => d).Select(d =>
            {
                var element = new VMLibraryElement { Name = System.IO.Path.GetFileName(d) };
                element.Children.AddRange(ElementsIn(d));
                return element;
            });
            var files = Directory.GetFiles(folder).OrderBy(f => f)
                .Select(f => new VMLibraryElement { Name = System.IO.Path.GetFileNameWithoutExtension(f), Path = f });
            return folders.Concat(files).ToList();
        }

        private void OnOpenCommand()
        {
            ContainerLocator.Container.Resolve<IEventAggregator>().GetEvent<LoadPathEvent>().Publish(SelectedElement.Path);
        }
    }
}
