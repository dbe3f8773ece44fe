/*
 * Shortcuts that pass a message to ToastManager.Instance.ShowToast, with the type set to Info when
 * none is given.
 */
using System.Windows;

namespace CallaRio
{
    public static class Toast
    {
        public static void Show(string message)
        {
            ToastManager.Instance.ShowToast(message, ToastType.Info);
        }

        public static void Show(ToastType type, string message)
        {
            ToastManager.Instance.ShowToast(message, type);
        }
    }
}
