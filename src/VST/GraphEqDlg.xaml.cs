using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;

namespace RenroRel.VST
{
    /// <summary>
    /// Draws a controller curve over a selected range with a row of sliders, like a graphic
    /// equalizer: the first slider is the value at the start of the range, the last at its end.
    /// </summary>
    public partial class GraphEqDlg : MetroWindow
    {
        // Set on OK: true clears the range without putting a curve.
        public bool eraseSection;
        private ControllerGraphType graph;

        public GraphEqDlg()
        {
            InitializeComponent();
        }

        public ControllerGraphType GetControllerGraph()
        {
            return graph;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            double[] daPoints = new double[sliderPanel.Children.Count];
            for (int i = 0; i < daPoints.Length; i++)
                daPoints[i] = ((Slider)sliderPanel.Children[i]).Value;
            graph = new ControllerGraphType(daPoints);
            eraseSection = eraseCheckBox.IsChecked == true;
            DialogResult = true;
        }
    }
}
