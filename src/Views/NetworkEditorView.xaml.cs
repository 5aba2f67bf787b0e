/*
 * Forwards canvas size, clicks, node drags and baseline checkbox toggles to the
 * NetworkEditorViewModel found in DataContext; with any other DataContext each handler does
 * nothing. The only local state is the node being dragged, set on mouse down and cleared on mouse
 * up.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using BaselineSolver.Models;
using BaselineSolver.ViewModels;

namespace BaselineSolver.Views
{
    /// <summary>
    /// 網平均エディタ。キャンバスの大きさ・クリック・測点のドラッグを ViewModel のフックへ渡す。
    /// </summary>
    public partial class NetworkEditorView : UserControl
    {
        private NetworkNode? _dragNode;

        public NetworkEditorView()
        {
            InitializeComponent();
        }

        private NetworkEditorViewModel? VM => DataContext as NetworkEditorViewModel;

        private void CanvasHost_SizeChanged(object sender, SizeChangedEventArgs e)
            => VM?.UpdateCanvasSize(e.NewSize.Width, e.NewSize.Height);

        private void CanvasHost_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The click is forwarded before a drag starts, so the view model handles the press
            // first in every mode.
            VM?.HandleCanvasClick(e.GetPosition(CanvasHost));
            // 選択モードで測点を押したときはそのままドラッグで移動できる
            if (VM?.CurrentMode == EditorMode.Select && e.OriginalSource is Ellipse { Tag: NetworkNode node })
            {
                _dragNode = node;
                // Capturing the mouse keeps move and up events coming after the pointer leaves the
                // canvas, so a release outside it still ends the drag.
                CanvasHost.CaptureMouse();
            }
        }

        private void CanvasHost_MouseMove(object sender, MouseEventArgs e)
        {
            if (_dragNode != null && e.LeftButton == MouseButtonState.Pressed)
                VM?.HandleNodeDrag(_dragNode, e.GetPosition(CanvasHost));
        }

        private void CanvasHost_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _dragNode = null;
            CanvasHost.ReleaseMouseCapture();
        }

        private void BaselineCheck_Click(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox { Tag: NetworkBaseline baseline })
                VM?.ToggleBaseline(baseline);
        }
    }
}
