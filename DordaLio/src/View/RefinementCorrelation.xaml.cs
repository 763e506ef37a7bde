using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using DordaLio.ViewModel.Refinement;

namespace DordaLio.View
{
    /// <summary>
    /// The correlation matrix of the last refinement cycle, one row and one column per refined
    /// parameter, in percent. It is the view of VMRefinementCorrelation while it is open, and
    /// copies each matrix as it arrives (on a background thread), since the engine reuses it.
    /// </summary>
    public partial class RefinementCorrelation : Window, IRefinementCorrelationView
    {
        public RefinementCorrelation()
        {
            InitializeComponent();
            VMRefinementCorrelation.Instance.CorrelationView = this;
            VMRefinementCorrelation.Instance.Init();
            Closed += (s, e) => VMRefinementCorrelation.Instance.CorrelationView = null;
        }

        public void RequestUpdateForMatrix(nint newCorrelationMatrix, List<CDRefinementParameter> parameters)
        {
            if (newCorrelationMatrix == 0 || parameters == null)
            {
                RequestClearCorrelationMatrix();
                return;
            }
            double[,] values = RefinementWrapper.ReadMatrix(newCorrelationMatrix);
            var table = new DataTable();
            table.Columns.Add("Parameter");
            for (int column = 0; column < values.GetLength(1) && column < parameters.Count; column++)
            {
                table.Columns.Add((column + 1).ToString());
            }
            for (int row = 0; row < values.GetLength(0) && row < parameters.Count; row++)
            {
                var cells = new object[table.Columns.Count];
                cells[0] = (row + 1) + " " + (parameters[row].PrettyPath ?? parameters[row].Name);
                for (int column = 1; column < cells.Length; column++)
                {
                    cells[column] = (100 * values[row, column - 1]).ToString("0");
                }
                table.Rows.Add(cells);
            }
            Dispatcher.BeginInvoke(new Action(() => Show(table)));
        }

        public void RequestClearCorrelationMatrix()
        {
            Dispatcher.BeginInvoke(new Action(() => Show(null)));
        }

        private void Show(DataTable table)
        {
            matrix.ItemsSource = table?.DefaultView;
            emptyNotice.Visibility = table == null ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
