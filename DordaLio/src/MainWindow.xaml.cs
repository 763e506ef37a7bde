/*
 * Code-behind for the main window. It keeps the pattern list's selection in step with the view
 * model in both directions, and calls the view model's start hook on first activation and its end
 * hook on close. It also receives patterns sent by another process as WM_COPYDATA messages. The
 * window procedure on the UI thread deserializes each record through a type-restricting binder,
 * queues it and signals an event. A background thread then wakes, keeps only the newest queued
 * record and hands it to the view model on the dispatcher, waiting until that is done. The hook
 * and the thread start in Loaded, when the window handle exists.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using DordaLio.Model;
using System.Threading;
using System.Windows.Input;
using CymeTec;
using System.Runtime.Serialization.Formatters.Binary;
using DordaLio.Wpf;
using DordaLio.View;
using System.Collections.Concurrent;
using DordaLio.ViewModel;

namespace DordaLio
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Null when the DataContext is not a VMMainWindow; the constructor and the handlers rely
        /// on XAML having set it.
        /// </summary>
        private VMMainWindow ViewModel
        {
            get { return DataContext as VMMainWindow; }
        }

        /// <summary>
        /// Makes Activate run only on the first activation, not each time the window regains focus.
        /// </summary>
        private bool IsActivated;

        /// <summary>Set while the pattern list takes the view model's selection, which it then does not hand back.</summary>
        private bool ShowingSelection;

        #region Live Diffraction
        /// <summary>
        /// Filled by WndProc on the UI thread and drained by the background thread; the concurrent
        /// queue needs no lock between them.
        /// </summary>
        ConcurrentQueue<CrystalDiffractSyncRec> CrystalDiffractSyncMessages = new ConcurrentQueue<CrystalDiffractSyncRec>();
        /// <summary>
        /// Auto-reset, so one WaitOne consumes one signal. Several Sets before the thread wakes
        /// count as one, and each wake drains the whole queue.
        /// </summary>
        private AutoResetEvent LiveDiffractionEvent = new AutoResetEvent(false);

        #endregion

        public MainWindow()
        {
            InitializeComponent();
            IsActivated = false;

            Activated += (s, e) =>
                {
                    if (!IsActivated)
                    {
                        ViewModel.Activate();
                        IsActivated = true;
                    }
                };

            Closed += MainWindow_Closed;
            Loaded += MainWindow_Loaded;
            // Subscribed in the constructor, so InitializeComponent must already have set the
            // DataContext.
            ViewModel.PropertyChanged += ViewModel_PropertyChanged;
        }

        /// <summary>The view model's selection, however it was made, is the one the pattern list shows.</summary>
        private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The comparison is order-sensitive, so the same patterns in a different order also
            // rebuild the selection. Selected patterns that are not among the list's items are
            // skipped, so the list may show fewer than the view model holds.
            if (e.PropertyName == nameof(VMMainWindow.SelectedPattern) && !patternList.SelectedItems.Cast<CDPattern>().SequenceEqual(ViewModel.SelectedPatterns))
            {
                // While this is set, the SelectionChanged events raised by Clear and Add are not
                // sent back to the view model.
                ShowingSelection = true;
                patternList.SelectedItems.Clear();
                foreach (CDPattern pattern in ViewModel.SelectedPatterns.Where(patternList.Items.Contains))
                {
                    patternList.SelectedItems.Add(pattern);
                }
                ShowingSelection = false;
            }
        }

        void MainWindow_Closed(object sender, EventArgs e)
        {
            ViewModel.End();
        }

        /// <summary>
        /// GetIndex is zero-based, so the first row is labelled 1. LoadingRow also fires when a row
        /// container is reused, so the label follows the row's current position.
        /// </summary>
        private void DataGrid_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            // Add the correct index to each row
            DataGridIndexExtended.SetCMIndex(e.Row, e.Row.GetIndex() + 1);
        }

        private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The rows selected in the pattern list are the view model's selection.
            if (!ShowingSelection)
            {
                // Skipped while ShowingSelection is set, which breaks the loop with
                // ViewModel_PropertyChanged.
                ViewModel.NewSelectedPatterns(((DataGrid)sender).SelectedItems.Cast<CDPattern>(), true);
            }
        }

        private void patternsSearcher_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Any selection in the searcher resets its checked state to false; a mouse down below
            // does the same.
            patternsSearcher.IsChecked = false;
        }

        private void patternsSearcher_MouseDown(object sender, MouseButtonEventArgs e)
        {
            patternsSearcher.IsChecked = false;
        }

        void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Message reception
            HwndSource source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            // The handle exists by Loaded, so the hook can attach here; it sees every message sent
            // to this window.
            source.AddHook(WndProc);

            // Live Diffraction Message Processing thread
            var thread = new Thread(OnLiveDiffractionThread) { IsBackground = true, Name = "LiveDiffractionThread" };
            // IsBackground lets the process end without stopping this endless loop; the thread
            // runs in a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Process recipt of a Live Diffraction synchronization message

            var win = Application.Current.MainWindow as MainWindow;

            // Only WM_COPYDATA is handled; other messages return zero with handled left false, so
            // WPF processes them as usual.
            if (msg == CMWin32.WM_COPYDATA)
            {
                try
                {
                    CopyDataStruct cds = (CopyDataStruct)Marshal.PtrToStructure(lParam, typeof(CopyDataStruct));

                    // not full buffer received
                    if (cds.cbData <= 0)
                        return IntPtr.Zero;

                    // The sender's data block is valid only during the message, so it is copied
                    // into a managed buffer before deserializing.
                    byte[] buffer = new byte[cds.cbData];
                    Marshal.Copy(cds.lpData, buffer, 0, cds.cbData);
                    var stream = new System.IO.MemoryStream(buffer);
                    // The binder throws for any type outside its allowed set, and the catch below
                    // logs that as a warning.
                    var formatter = new BinaryFormatter { Binder = new LiveDiffractionBinder() };
                    var data = (CymeTec.CrystalDiffractSyncRec)formatter.Deserialize(stream);

                    win.CrystalDiffractSyncMessages.Enqueue(data);
                    win.LiveDiffractionEvent.Set();
                    handled = true;
                    // Returning 1 tells the sender the message was processed; empty or failed
                    // messages return zero.
                    return new IntPtr(1);
                }
                catch (Exception e)
                {
                    DordaLio.Utils.Logger.Instance.WarnFormat("Could not process AddDiffractionPattern: {0}", e.ToString());
                }
            }
            return IntPtr.Zero;
        }

        private sealed class LiveDiffractionBinder : System.Runtime.Serialization.SerializationBinder
        {
            /// <summary>
            /// With false as its second argument, Type.GetType returns null for an unknown type
            /// instead of throwing, and that type is then rejected like a disallowed one.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = Type.GetType(typeName + ", " + assemblyName, false);
                if (type == null || !IsAllowed(type))
                    throw new System.Runtime.Serialization.SerializationException("Unexpected type: " + typeName);
                return type;
            }

            /// <summary>
            /// Recurses through element types and type arguments. int[][] is checked as int and
            /// allowed, and List&lt;string&gt; as string and allowed. A Dictionary fails because it
            /// is neither a List nor from the record's assembly.
            /// </summary>
            private static bool IsAllowed(Type type)
            {
                if (type.IsArray)
                    return IsAllowed(type.GetElementType());
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(System.Collections.Generic.List<>))
                    return type.GetGenericArguments().All(IsAllowed);
                return type.IsPrimitive || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime)
                    || type.Assembly == typeof(CrystalDiffractSyncRec).Assembly;
            }
        }

        private void OnLiveDiffractionThread()
        {
            // Process Live Diffraction Synchronization message from CrystalDraw

            CrystalDiffractSyncRec crystalDiffractSync = new CrystalDiffractSyncRec();

            while (true)
            {
                // Blocks until WndProc signals at least one new record.
                LiveDiffractionEvent.WaitOne();

                CrystalDiffractSyncRec temp;
                // Drains the queue and keeps only the last record, so a burst of three messages
                // applies just the third.
                while (CrystalDiffractSyncMessages.TryDequeue(out temp))
                {
                    crystalDiffractSync = temp;
                }
                // The view model is updated on the UI thread. Wait holds this thread until that
                // update finishes, so records arriving in the meantime are merged into the next
                // pass.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    ViewModel.AddDiffractionPattern(crystalDiffractSync.data, crystalDiffractSync.title, crystalDiffractSync.replace);
                })).Wait();
                Thread.Sleep(10);
            }
        }
    }
}
