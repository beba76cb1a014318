/*
 * Full-screen selector for a rectangular area. A left press records the start point, and each
 * later move redraws one translucent white rectangle between that point and the cursor, placed at
 * whichever corner is top-left. The release is handled on the next move: the area is normalised to
 * a top-left corner plus width and height, and DialogResult becomes true only when both sides
 * exceed 10. A right click or any key closes it with no result, and a caption follows the cursor
 * throughout.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace elvaza
{
    /// <summary>
    /// Window3.xaml の相互作用ロジック
    /// </summary>
    public partial class Window3 : Window
    {
        /// <summary>
        /// x and y hold the press point while dragging and the top-left corner once the selection
        /// is done; Window2 reads them with width and height.
        /// </summary>
        public double x;
        public double y;
        public double width;
        public double height;
        public bool isMouseDown;
        public Window3()
        {
            InitializeComponent();
        }

        private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.isMouseDown = true;
                this.x = e.GetPosition(null).X;
                this.y = e.GetPosition(null).Y;
            }
            if (e.RightButton == MouseButtonState.Pressed)
            {
                Close();
            }
        }

        private void Window_PreviewMouseMove(object sender, MouseEventArgs e)
        {

            // Positions are relative to the window, which Window2 sizes to cover the whole screen.
            double left = e.GetPosition(null).X;
            double top = e.GetPosition(null).Y;

            if (this.isMouseDown)
            {
                var color = new SolidColorBrush(Colors.White);

                var r = new System.Windows.Shapes.Rectangle
                {
                    Stroke = color,
                    Fill = color,
                    Opacity = 0.7,
                    StrokeThickness = 1,
                    Width = Math.Abs(left - x),
                    Height = Math.Abs(top - y)
                };

                // 枠描画のためにキャンバスクリア
                this.cnv_selector.Children.Clear();

                // キャンバスに枠をセット
                this.cnv_selector.Children.Add(r);
                Canvas.SetLeft(r, x);
                // Dragging left or up moves the rectangle's origin to the cursor: starting at
                // x=200 with the cursor at 150 gives left 150 and width 50.
                if (left < x)
                {
                    Canvas.SetLeft(r, left);
                }
                Canvas.SetTop(r, y);

                if (top < y)
                {
                    Canvas.SetTop(r, top);
                }

                // 枠を元に領域選択に変更
                if (e.LeftButton == MouseButtonState.Released)
                {
                    //領域選択時の枠をクリア
                    this.cnv_selector.Children.Clear();

                    // 領域の値をセット
                    this.width = Math.Abs(e.GetPosition(null).X - x);
                    this.height = Math.Abs(e.GetPosition(null).Y - y);

                    if (left < x)
                    {
                        x = left;
                    }
                    if (top < y)
                    {
                        y = top;
                    }
                    this.isMouseDown = false;
                    // A selection of 10 or less on either side closes without setting
                    // DialogResult, so Window2 leaves its fields unchanged.
                    if (width > 10 && height > 10)
                    {
                        this.DialogResult = true;
                    }
                    Close();
                }
            }
            // チップのポジションのセット
            Canvas.SetLeft(this.txt_chip1, left + 20);
            Canvas.SetTop(this.txt_chip1, top + 20);
        }

        /// <summary>
        /// Any key press cancels the selection.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            Close();
        }

    }
}
