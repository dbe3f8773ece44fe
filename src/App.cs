/*
 * Forces the whole WPF process to draw in software whenever the graphics hardware reports any
 * level of acceleration.
 */
using System.Drawing.Printing;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Interop;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZXing;
using ZXing.Common;

namespace CallaRio
{
    public partial class App : System.Windows.Application
    {
        public App()
        {
            // Tier zero already means software rendering, so the setting is only changed when some
            // hardware tier is reported.
            if (System.Windows.Media.RenderCapability.Tier > 0)
            {
                // This setting covers every window in the process, and the constructor applies it
                // before startup creates any window.
                System.Windows.Media.RenderOptions.ProcessRenderMode =
                    System.Windows.Interop.RenderMode.SoftwareOnly;
            }
        }
    }
}
