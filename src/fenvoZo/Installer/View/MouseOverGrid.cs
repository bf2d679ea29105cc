/*
 * Grid that sits at 60% opacity and becomes fully opaque while the pointer is over it.
 */
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace fenvoZo.Installer.View
{
    /// <summary>
    /// 鼠标移入时完全显示的 Grid，例如安装目录的编辑框
    /// </summary>
    public class MouseOverGrid : Grid
    {
        /// <summary>
        /// Opacity applies to the Grid's children too, so the whole content is dimmed.
        /// </summary>
        const double LeaveOpacity = 0.6;

        public MouseOverGrid()
        {
            Background = Brushes.Transparent; //透明背景也接收鼠标
            Opacity = LeaveOpacity;
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            // The base handlers run first, so MouseEnter and MouseLeave subscribers still get
            // their events.
            base.OnMouseEnter(e);
            Opacity = 1;
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            Opacity = LeaveOpacity;
        }
    }
}
