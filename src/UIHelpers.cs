using System.Collections.Generic;
using System.Windows;

namespace CallaRio
{
    public static class UIHelpers
    {
        /// <summary>
        /// 视觉树中的所有 T 子元素，同 RechargeWindow.FindVisualChildren / every T below parent in the visual tree
        /// </summary>
        public static IEnumerable<T> FindChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            return RechargeWindow.FindVisualChildren<T>(parent);
        }
    }
}
