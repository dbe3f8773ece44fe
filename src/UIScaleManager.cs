/*
 * Scales WPF windows by one user-chosen factor and saves it, together with the minimize-to-tray
 * flag, as indented JSON under the local application data folder. A lazily created shared instance
 * loads these settings when it is constructed, first copying a file from the application's Data
 * folder if none exists yet. Registering a window records its size and applies the current scale.
 * SetGlobalScale saves a new factor, reapplies it to every registered window and then raises
 * ScaleChanged. Applying a scale puts a ScaleTransform on a Border or Grid found in the content,
 * or on the window itself, and resizes the window from a base size capped at 95% of the primary
 * screen. It then queues recentering.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json;

namespace CallaRio
{
    /// <summary>
    /// UI缩放配置
    /// </summary>
    public class UIScaleConfig
    {
        /// <summary>
        /// A multiplier where 1.0 means no scaling; besides 1.0, GetScaleDescription names only
        /// 0.85 and 1.3.
        /// </summary>
        public double ManualScale { get; set; } = 1.0; // 默认100%
        public bool MinimizeToTray { get; set; } = true; // 默认最小化到托盘
        /// <summary>
        /// Read and written with the rest of the file; nothing here checks it.
        /// </summary>
        public string Version { get; set; } = string.Empty;
    }

    /// <summary>
    /// UI缩放管理器 - 全局统一管理应用程序的缩放功能
    /// </summary>
    public class UIScaleManager
    {
        /// <summary>
        /// Created on first access to Instance without locking. The public constructor still allows
        /// further instances, each loading its own copy of the settings.
        /// </summary>
        private static UIScaleManager _instance;
        private readonly string _configPath;
        /// <summary>
        /// Never null after construction, because LoadConfig falls back to defaults on a missing,
        /// empty or unreadable file.
        /// </summary>
        private UIScaleConfig _config;

        // Windows API常量
        private const int LOGPIXELSX = 88;
        /// <summary>
        /// LOGPIXELSX and LOGPIXELSY are the GetDeviceCaps indices for logical pixels per inch
        /// along each axis.
        /// </summary>
        private const int LOGPIXELSY = 90;

        // DPI相关API
        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        /// <summary>
        /// 单例实例
        /// </summary>
        public static UIScaleManager Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new UIScaleManager();
                return _instance;
            }
        }

        /// <summary>
        /// 缩放改变事件
        /// </summary>
        public event EventHandler<double> ScaleChanged;

        /// <summary>
        /// 当前注册的窗口列表
        /// </summary>
        private readonly HashSet<Window> _registeredWindows = new HashSet<Window>();

        /// <summary>
        /// 注册时窗口自己设定的大小（缩放前） / each window's own size at registration, before any scaling
        /// </summary>
        private readonly Dictionary<Window, Size> _baseSizes = new Dictionary<Window, Size>();

        public UIScaleManager()
        {
            // 使用LocalApplicationData而不是应用程序目录，避免权限问题
            string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CallaRio");
            if (!Directory.Exists(appDataPath))
            {
                // The folder must exist before the migration copy and any later save write into
                // it.
                Directory.CreateDirectory(appDataPath);
            }
            _configPath = Path.Combine(appDataPath, "UIScale.json");

            // 迁移旧配置文件
            MigrateOldConfig();

            // Must follow MigrateOldConfig so that a copied old file is the one read.
            LoadConfig();
        }

        /// <summary>
        /// 注册窗口到缩放管理器
        /// </summary>
        /// <param name="window">要注册的窗口</param>
        public void RegisterWindow(Window window)
        {
            // Null and already-registered windows are ignored, so each window's base size is
            // recorded once.
            if (window == null || _registeredWindows.Contains(window))
                return;

            _registeredWindows.Add(window);
            // Must be recorded before ApplyScaleToWindow below changes Width and Height.
            _baseSizes[window] = new Size(window.Width, window.Height);

            // 窗口关闭时自动注销
            window.Closed += (s, e) => UnregisterWindow(window);

            // 立即应用当前缩放设置
            ApplyScaleToWindow(window, GetCurrentScale());
        }

        /// <summary>
        /// 从管理器中注销窗口
        /// </summary>
        /// <param name="window">要注销的窗口</param>
        public void UnregisterWindow(Window window)
        {
            if (window != null)
            {
                // Called when the window closes, and it also drops the stored base size.
                _registeredWindows.Remove(window);
                _baseSizes.Remove(window);
            }
        }

        /// <summary>
        /// 设置全局缩放比例
        /// </summary>
        /// <param name="scale">缩放比例（如0.85, 1.0, 1.3）</param>
        public void SetGlobalScale(double scale)
        {
            // Any value is accepted and saved before the windows are rescaled. A failed save is
            // silent, but the new value still applies for this session.
            _config.ManualScale = scale;
            SaveConfig();

            // 应用到所有已注册的窗口
            foreach (var window in _registeredWindows)
            {
                try
                {
                    // A failure on one window does not stop the rest, though ApplyScaleToWindow
                    // already swallows its own errors.
                    ApplyScaleToWindow(window, scale);
                }
                catch (Exception)
                {
                    // 忽略应用错误
                }
            }

            // 触发缩放改变事件
            ScaleChanged?.Invoke(this, scale);
        }

        /// <summary>
        /// 将缩放应用到指定窗口
        /// </summary>
        /// <param name="window">目标窗口</param>
        /// <param name="scale">缩放比例</param>
        public void ApplyScaleToWindow(Window window, double scale)
        {
            if (window == null)
                return;

            try
            {
                // 查找窗口的根元素（通常包含所有UI内容）
                var rootElement = FindWindowRootElement(window);

                if (rootElement != null)
                {
                    // 清除现有变换
                    rootElement.LayoutTransform = null;
                    // Both transforms are cleared, so the new factor replaces an earlier one
                    // instead of multiplying it.
                    rootElement.RenderTransform = null;

                    // 应用新的缩放变换 - 使用LayoutTransform支持更好的DPI缩放
                    var scaleTransform = new ScaleTransform(scale, scale);
                    // A LayoutTransform takes part in measuring and arranging, so the content is
                    // laid out at the scaled size rather than only drawn larger.
                    rootElement.LayoutTransform = scaleTransform;

                    // 调整窗口大小以适应缩放
                    AdjustWindowSizeAndPosition(window, scale);
                }
                else
                {
                    // 如果找不到根元素，使用窗口级别缩放
                    ApplyWindowLevelScaling(window, scale);
                }
            }
            catch (Exception)
            {
                // 忽略缩放错误
            }
        }

        /// <summary>
        /// 查找窗口的根元素（包含所有UI内容的容器）
        /// </summary>
        /// <param name="window">目标窗口</param>
        /// <returns>根元素或null</returns>
        private FrameworkElement FindWindowRootElement(Window window)
        {
            try
            {
                // 获取窗口内容
                if (window.Content is FrameworkElement content)
                {
                    // 如果内容本身就是Border，直接返回
                    if (content is Border)
                    {
                        return content;
                    }

                    // 否则查找第一个Border或Grid子元素
                    return FindChildContainer(content);
                }
                // Content that is not a FrameworkElement, such as a plain string, gives null and
                // so the window-level fallback.
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 递归查找子容器元素
        /// </summary>
        /// <param name="parent">父元素</param>
        /// <returns>子容器元素或null</returns>
        private FrameworkElement FindChildContainer(DependencyObject parent)
        {
            try
            {
                // Depth-first search in child order: the first Border or Grid found wins, even one
                // nested deep inside an earlier sibling. The content passed in is not itself
                // tested, so a Grid used as content yields its first nested Border or Grid.
                int childCount = VisualTreeHelper.GetChildrenCount(parent);
                for (int i = 0; i < childCount; i++)
                {
                    var child = VisualTreeHelper.GetChild(parent, i);

                    if (child is Border || child is Grid)
                    {
                        return child as FrameworkElement;
                    }

                    // 递归查找
                    var result = FindChildContainer(child);
                    if (result != null)
                        return result;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 窗口级别的缩放应用（备用方案）
        /// </summary>
        /// <param name="window">目标窗口</param>
        /// <param name="scale">缩放比例</param>
        private void ApplyWindowLevelScaling(Window window, double scale)
        {
            try
            {
                var scaleTransform = new ScaleTransform(scale, scale);
                // Used when the content has no Border or Grid descendant or is not a
                // FrameworkElement.
                window.LayoutTransform = scaleTransform;

                // 调整窗口大小和位置
                AdjustWindowSizeAndPosition(window, scale);
            }
            catch (Exception)
            {
                // 忽略错误
            }
        }

        /// <summary>
        /// 调整窗口大小和位置以适应缩放
        /// </summary>
        /// <param name="window">目标窗口</param>
        /// <param name="scale">缩放比例</param>
        private void AdjustWindowSizeAndPosition(Window window, double scale)
        {
            try
            {
                // 获取屏幕工作区大小
                double screenWidth = SystemParameters.PrimaryScreenWidth;
                double screenHeight = SystemParameters.PrimaryScreenHeight;
                
                // 获取窗口原始大小（尝试从XAML或使用默认值）
                double originalWidth = GetWindowBaseWidth(window);
                double originalHeight = GetWindowBaseHeight(window);
                
                // 计算缩放后的窗口大小
                double scaledWidth = originalWidth * scale;
                double scaledHeight = originalHeight * scale;
                
                // 确保窗口不会超出屏幕可用区域
                double maxAllowedWidth = screenWidth * 0.95; // 保留5%边距
                double maxAllowedHeight = screenHeight * 0.95;
                
                if (scaledWidth > maxAllowedWidth || scaledHeight > maxAllowedHeight)
                {
                    // 按比例缩小以适应屏幕
                    double widthRatio = maxAllowedWidth / scaledWidth;
                    double heightRatio = maxAllowedHeight / scaledHeight;
                    double ratio = Math.Min(widthRatio, heightRatio);
                    
                    scaledWidth *= ratio;
                    scaledHeight *= ratio;
                }
                
                // 设置窗口大小
                window.Width = scaledWidth;
                window.Height = scaledHeight;
                
                // 窗口居中显示
                window.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Queued at Render priority so it runs after this call returns and the new
                    // Width and Height can take effect; CenterWindow then reads ActualWidth and
                    // ActualHeight.
                    CenterWindow(window);
                }), System.Windows.Threading.DispatcherPriority.Render);
            }
            catch (Exception)
            {
                // 忽略调整错误
            }
        }
        
        /// <summary>
        /// 获取窗口的基础宽度（缩放前）
        /// </summary>
        /// <param name="window">目标窗口</param>
        /// <returns>基础宽度</returns>
        private double GetWindowBaseWidth(Window window)
        {
            // 不同窗口类型的默认基础尺寸
            switch (window.GetType().Name)
            {
                // Windows of these class names get fixed base sizes and ignore the size captured
                // at registration. Any other window uses its captured width or 800.
                case "MainWindow":
                    return 1200;
                case "SettingsWindow":
                    return 1000;
                case "LoginWindow":
                    return 350;
                case "RechargeWindow":
                    return 1100;
                case "MyExclusiveWindow":
                    return 1100;
                case "AccelerateWindow":
                    return 900;
                case "GamePathSettingsWindow":
                    return 600;
                case "CustomMessageBox":
                    return 400;
                // An unset Width is NaN, which fails the > 0 test and gives 800. The width read
                // is the one set before the first scaling, so scaling again does not compound.
                default:
                    // 如果窗口指定了固定宽度，使用指定值
                    if (_baseSizes.TryGetValue(window, out Size baseSize) && baseSize.Width > 0)
                        return baseSize.Width;
                    return 800; // 默认宽度
            }
        }
        
        /// <summary>
        /// 获取窗口的基础高度（缩放前）
        /// </summary>
        /// <param name="window">目标窗口</param>
        /// <returns>基础高度</returns>
        private double GetWindowBaseHeight(Window window)
        {
            // 不同窗口类型的默认基础尺寸
            switch (window.GetType().Name)
            {
                // Uses the same class names as the width table; any other window uses its captured
                // height or 600.
                case "MainWindow":
                    return 750;
                case "SettingsWindow":
                    return 600;
                case "LoginWindow":
                    return 530;
                case "RechargeWindow":
                    return 650;
                case "MyExclusiveWindow":
                    return 650;
                case "AccelerateWindow":
                    return 600;
                case "GamePathSettingsWindow":
                    return 300;
                case "CustomMessageBox":
                    return 250;
                default:
                    // 如果窗口指定了固定高度，使用指定值
                    if (_baseSizes.TryGetValue(window, out Size baseSize) && baseSize.Height > 0)
                        return baseSize.Height;
                    return 600; // 默认高度
            }
        }
        
        /// <summary>
        /// 将窗口在屏幕中心居中显示
        /// </summary>
        /// <param name="window">目标窗口</param>
        private void CenterWindow(Window window)
        {
            try
            {
                // 强制更新窗口布局以获取准确的实际尺寸
                window.UpdateLayout();

                // 如果窗口有父窗口，相对于父窗口居中
                if (window.Owner != null)
                {
                    // Centred over the owner, then clamped so the window stays inside the primary
                    // screen. A window larger than the screen is placed at 0.
                    double ownerLeft = window.Owner.Left;
                    double ownerTop = window.Owner.Top;
                    double ownerWidth = window.Owner.ActualWidth;
                    double ownerHeight = window.Owner.ActualHeight;

                    double newLeft = ownerLeft + (ownerWidth - window.ActualWidth) / 2;
                    double newTop = ownerTop + (ownerHeight - window.ActualHeight) / 2;

                    // 确保窗口不会超出屏幕边界
                    double screenWidth = SystemParameters.PrimaryScreenWidth;
                    double screenHeight = SystemParameters.PrimaryScreenHeight;

                    newLeft = Math.Max(0, Math.Min(newLeft, screenWidth - window.ActualWidth));
                    newTop = Math.Max(0, Math.Min(newTop, screenHeight - window.ActualHeight));

                    window.Left = newLeft;
                    window.Top = newTop;
                }
                else
                {
                    // 相对于屏幕居中
                    double screenWidth = SystemParameters.PrimaryScreenWidth;
                    double screenHeight = SystemParameters.PrimaryScreenHeight;

                    // Example: a window 1313 wide on a 1536-wide screen gets Left = (1536 - 1313)
                    // / 2 = 111.5. A window wider than the screen is placed at 0.
                    double left = Math.Max(0, (screenWidth - window.ActualWidth) / 2);
                    double top = Math.Max(0, (screenHeight - window.ActualHeight) / 2);

                    window.Left = left;
                    window.Top = top;
                }
            }
            catch (Exception)
            {
                // 忽略居中错误
            }
        }

        /// <summary>
        /// 获取系统DPI设置
        /// </summary>
        /// <returns>DPI值（X和Y方向）</returns>
        public Point GetSystemDPI()
        {
            try
            {
                // GetDC with the zero handle gives the whole screen's device context, which is
                // released as soon as both values are read.
                IntPtr desktop = GetDC(IntPtr.Zero);
                if (desktop != IntPtr.Zero)
                {
                    int dpiX = GetDeviceCaps(desktop, LOGPIXELSX);
                    int dpiY = GetDeviceCaps(desktop, LOGPIXELSY);
                    ReleaseDC(IntPtr.Zero, desktop);
                    return new Point(dpiX, dpiY);
                }
            }
            catch (Exception)
            {
                // 忽略DPI检测错误
            }

            // 96 is the Windows baseline DPI, returned when no device context could be obtained or
            // a call failed.
            return new Point(96, 96); // 默认DPI
        }

        /// <summary>
        /// 获取当前缩放比例
        /// </summary>
        /// <returns>当前配置的手动缩放比例</returns>
        public double GetCurrentScale()
        {
            return _config.ManualScale;
        }

        /// <summary>
        /// 获取托盘最小化设置
        /// </summary>
        /// <returns>是否最小化到托盘</returns>
        public bool GetMinimizeToTray()
        {
            return _config.MinimizeToTray;
        }

        /// <summary>
        /// 设置托盘最小化模式
        /// </summary>
        /// <param name="value">是否最小化到托盘</param>
        public void SetMinimizeToTray(bool value)
        {
            // Saved at once; this does not change any window.
            _config.MinimizeToTray = value;
            SaveConfig();
        }

        /// <summary>
        /// 获取当前缩放比例的中文描述
        /// </summary>
        /// <returns>缩放描述</returns>
        public string GetScaleDescription()
        {
            double scale = GetCurrentScale();
            // Exact comparison: only a stored value equal to 0.85 or 1.3 matches. A scale of 1.0,
            // or any other value such as 1.25, reports the medium label.
            if (scale == 0.85) return "小 (85%)";
            if (scale == 1.3) return "大 (130%)";
            return "中 (100%)"; // 默认或1.0
        }

        /// <summary>
        /// 迁移旧配置文件
        /// </summary>
        private void MigrateOldConfig()
        {
            try
            {
                // Copies only when the new file is absent, so an existing setting is never
                // overwritten; the old file stays in place.
                string oldConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "UIScale.json");
                if (!File.Exists(_configPath) && File.Exists(oldConfigPath))
                {
                    File.Copy(oldConfigPath, _configPath);
                }
            }
            catch (Exception)
            {
                // 忽略迁移错误
            }
        }

        /// <summary>
        /// 加载配置
        /// </summary>
        private void LoadConfig()
        {
            try
            {
                if (File.Exists(_configPath))
                {
                    string json = File.ReadAllText(_configPath);
                    // Properties missing from the file keep their UIScaleConfig defaults, so a
                    // file without MinimizeToTray reads as true. Empty JSON deserializes to null
                    // and falls back to defaults.
                    _config = JsonConvert.DeserializeObject<UIScaleConfig>(json) ?? new UIScaleConfig();
                }
                else
                {
                    _config = new UIScaleConfig();
                }
            }
            catch (Exception)
            {
                // Malformed JSON or a read failure silently gives defaults; the file is left as it
                // is until the next save rewrites it.
                _config = new UIScaleConfig();
            }
        }

        /// <summary>
        /// 保存配置
        /// </summary>
        private void SaveConfig()
        {
            try
            {
                string json = JsonConvert.SerializeObject(_config, Formatting.Indented);
                // Each save rewrites the whole file. Errors such as a locked file are swallowed,
                // so the in-memory value stays changed even when the save fails.
                File.WriteAllText(_configPath, json);
            }
            catch (Exception)
            {
                // 忽略保存错误
            }
        }
    }
}
