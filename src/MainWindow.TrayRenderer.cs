/*
 * Part of the main window: it supplies a dark Windows Forms ToolStrip renderer, reloads the game
 * library, attempts an automatic login from saved credentials, and makes a recharge window
 * preselect a monthly plan. The renderer pairs a colour table, used by base-class drawing, with
 * overrides that paint selected items and place item text by hand. The preselect method subscribes
 * to price-configuration updates for as long as the given recharge window stays open, and removes
 * that subscription when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Threading.Tasks;
using CallaRio.Models;
using Newtonsoft.Json;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media;
using Path = System.IO.Path;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using System.Net.Http;
using System.Linq;
using System.Windows.Threading;
using System.Threading;
using MouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using Button = System.Windows.Controls.Button;
using System.ComponentModel;
using System.Windows.Shapes;
using Image = System.Windows.Controls.Image;
using System.Management;
using Microsoft.Win32;
using File = System.IO.File;
using Rectangle = System.Windows.Shapes.Rectangle;
using System.Media;
using System.Timers;
using System.Drawing;
using System.Windows.Forms;
using Clipboard = System.Windows.Clipboard;
using Timer = System.Timers.Timer;
using TextBox = System.Windows.Controls.TextBox;
using ZXing;
using ZXing.Common;
using ZXing.Rendering;
using Grid = System.Windows.Controls.Grid;
using Point = System.Windows.Point;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using System.Runtime.InteropServices;
using System.Web;
using Application = System.Windows.Application;

namespace CallaRio
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        // 自定义颜色表类
        private class CustomColorTable : ProfessionalColorTable
        {
            /// <summary>
            /// The selected fill, both gradient ends and the item border share one dark colour, so
            /// a highlighted item shows no visible edge; only the outer menu border uses a darker
            /// shade.
            /// </summary>
            public override System.Drawing.Color MenuItemSelected => System.Drawing.Color.FromArgb(26, 29, 35);
            public override System.Drawing.Color MenuItemSelectedGradientBegin => System.Drawing.Color.FromArgb(26, 29, 35);
            public override System.Drawing.Color MenuItemSelectedGradientEnd => System.Drawing.Color.FromArgb(26, 29, 35);
            public override System.Drawing.Color MenuItemBorder => System.Drawing.Color.FromArgb(26, 29, 35);
            public override System.Drawing.Color MenuBorder => System.Drawing.Color.FromArgb(13, 15, 21);
        }

        // 自定义渲染器类
        private class CustomToolStripRenderer : ToolStripProfessionalRenderer
        {
            /// <summary>
            /// Passing the colour table to the base renderer makes every part the base still draws
            /// use these dark colours.
            /// </summary>
            public CustomToolStripRenderer() : base(new CustomColorTable())
            {
            }

            /// <summary>
            /// Selected items get a flat dark fill over their content rectangle and an amber
            /// foreground; unselected items fall back to base drawing, which reads the colour
            /// table.
            /// </summary>
            protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
            {
                if (e.Item.Selected)
                {
                    using (SolidBrush brush = new SolidBrush(System.Drawing.Color.FromArgb(26, 29, 35)))
                    {
                        e.Graphics.FillRectangle(brush, e.Item.ContentRectangle);
                    }
                    
                    if (e.Item is ToolStripMenuItem menuItem)
                    {
                        // The amber colour is stored on the item itself, so OnRenderItemText picks
                        // it up when it draws with the item's ForeColor.
                        menuItem.ForeColor = System.Drawing.Color.FromArgb(255, 193, 7);
                    }
                }
                else
                {
                    base.OnRenderMenuItemBackground(e);
                }
            }

            protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
            {
                System.Drawing.Rectangle bounds = e.Item.ContentRectangle;
                SizeF stringSize = e.Graphics.MeasureString(e.Text, e.Item.Font);
                // Centres text vertically: with a content height of 22 and a measured text height
                // of 16, yPos is Top + 3.
                float yPos = bounds.Top + (bounds.Height - stringSize.Height) / 2;
                
                using (SolidBrush brush = new SolidBrush(e.Item.ForeColor))
                {
                    // Text starts a fixed 12 pixels from the content's left edge, not at the base
                    // renderer's text rectangle, and the base text drawing is never called.
                    e.Graphics.DrawString(e.Text, e.Item.Font, brush, bounds.Left + 12, yPos);
                }
                
                e.TextRectangle = System.Drawing.Rectangle.Empty;
            }
        }

        // 游戏库拉取完成后重新加载本地游戏库 / once the catalogue is pulled: reload the local library
        private void GetGames()
        {
            // All the work is delegated to LoadGames.
            LoadGames();
        }

        // 未登录时使用保存的凭据自动登录
        private async void AutoLoginIfNeeded()
        {
            // Every exception is swallowed, so a failed credential load or send leaves the user
            // logged out without any message.
            try
            {
                if (!GlobalData.Instance.IsLoggedIn)
                {
                    var credentials = AutoLoginManager.LoadCredentials();
                    string phoneNumber = credentials.phoneNumber;
                    string password = credentials.password;

                    // A request goes out only when both saved values are non-empty; otherwise the
                    // method does nothing.
                    if (!string.IsNullOrEmpty(phoneNumber) && !string.IsNullOrEmpty(password))
                    {
                        // Both values travel in one string joined by '@', for example
                        // "13800000000@secret".
                        string loginData = phoneNumber + "@" + password;
                        // The return value is not used, so the login outcome is not observed in
                        // this method.
                        DllApi.SendRequest(2001, GlobalData.SecretKey, 1, 0, loginData, null, -1);
                    }
                }
            }
            catch (Exception)
            {
                // 忽略错误
            }
        }

        // 价格配置更新后设置月度套餐选中状态
        private void PreSelectMonthlyCard(RechargeWindow rechargeWindow)
        {
            // The handler runs on every price update while the window is open; the short delay
            // lets the window fill its plan controls before the search.
            EventHandler<TcpClientHandler.RechargePriceConfig> priceConfigHandler = async (s, config) =>
            {
                try
                {
                    // 等待其他初始化任务完成
                    await Task.Delay(100);
                    
                    // 在UI线程上编程方式设置第一个月度套餐为选中状态
                    await rechargeWindow.Dispatcher.InvokeAsync(() =>
                    {
                        // 查找月度套餐区域的第一个RadioButton
                        var monthlyRadioButton = RechargeWindow.FindVisualChildren<System.Windows.Controls.RadioButton>(rechargeWindow.MonthlyCardContent)
                            .FirstOrDefault(rb => rb.GroupName == "MonthlyCards");
                        
                        // IsChecked == false skips both an already checked button and an
                        // indeterminate (null) state, so only an unchecked button is selected.
                        if (monthlyRadioButton != null && monthlyRadioButton.IsChecked == false)
                        {
                            monthlyRadioButton.IsChecked = true;
                        }
                    });
                }
                catch (Exception)
                {
                    // 忽略错误
                }
            };

            // The lambda captures rechargeWindow, so this subscription keeps that window
            // referenced until it is removed.
            TcpClientHandler.OnPriceConfigUpdated += priceConfigHandler;

            // 窗口关闭时取消订阅并隐藏遮罩
            rechargeWindow.Closed += (s, args) =>
            {
                // Removing the handler stops later price updates from reaching a closed window,
                // and closing also collapses MaskLayer on the main window.
                TcpClientHandler.OnPriceConfigUpdated -= priceConfigHandler;
                MaskLayer.Visibility = Visibility.Collapsed;
            };
        }
    }
}
