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
using CallaRio.Utils;

namespace CallaRio
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        // 自定义颜色表类
        private class CustomColorTable : ProfessionalColorTable
        {
            /// <summary>
            /// The selected colour and both gradient ends are equal, so selection shows as a flat
            /// colour with no gradient.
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
            public CustomToolStripRenderer() : base(new CustomColorTable())
            {
            }

            /// <summary>
            /// A selected item gets a flat fill and amber text, and an unselected item keeps the
            /// default background.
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
                        // ForeColor is set during the background pass so that OnRenderItemText
                        // draws with it.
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
                // This centres the text vertically. For example, with a top of 0, a height of 22
                // and text height 16, yPos is 3.
                float yPos = bounds.Top + (bounds.Height - stringSize.Height) / 2;
                
                using (SolidBrush brush = new SolidBrush(e.Item.ForeColor))
                {
                    // The text is drawn at a fixed 12 from the left edge, and the base text
                    // rendering is not called.
                    e.Graphics.DrawString(e.Text, e.Item.Font, brush, bounds.Left + 12, yPos);
                }
                
                e.TextRectangle = System.Drawing.Rectangle.Empty;
            }
        }

        // 未登录时使用保存的凭据自动登录
        private async void AutoLoginIfNeeded()
        {
            // Any failure, including reading the saved credentials, is swallowed and no login is
            // attempted.
            try
            {
                if (!GlobalData.Instance.IsLoggedIn)
                {
                    var credentials = AutoLoginManager.LoadCredentials();
                    string phoneNumber = credentials.phoneNumber;
                    string password = credentials.password;

                    // Nothing is sent unless both saved values are non-empty.
                    if (!string.IsNullOrEmpty(phoneNumber) && !string.IsNullOrEmpty(password))
                    {
                        // The login payload joins phone number and password with "@".
                        string loginData = phoneNumber + "@" + password;
                        DllApi.SendRequest(2001, 8876, 1, 0, loginData, null, -1);
                    }
                }
            }
            catch (Exception)
            {
                // 忽略错误
            }
        }

        private void StartTimerButton_Click(object sender, RoutedEventArgs e)
        {
            MaskLayer.Visibility = Visibility.Visible;

            RechargeWindow rechargeWindow = new RechargeWindow();
            rechargeWindow.Owner = this;

            // 创建TaskCompletionSource来等待价格配置完全更新
            var tcs = new TaskCompletionSource<bool>();
            bool priceConfigReceived = false;
            bool gameListReceived = false;

            // 定义获取价格配置的事件处理器
            EventHandler<TcpClientHandler.RechargePriceConfig> priceConfigHandler = async (s, config) =>
            {
                await rechargeWindow.Dispatcher.BeginInvoke(new Action(() =>
                {
                    priceConfigReceived = true;
                    // Both flags are only read and written inside dispatcher actions, so the two
                    // handlers cannot race. The refresh runs when the second of the two events
                    // arrives. Any later event of either kind runs it again, because both flags
                    // stay true.
                    if (priceConfigReceived && gameListReceived)
                    {
                        // 触发UI重新加载
                        RefreshRechargeWindow();
                    }
                }));
            };

            // 定义获取游戏列表的事件处理器
            EventHandler<List<TcpClientHandler.ExclusiveGameData>> gameListHandler = async (s, gameData) =>
            {
                await rechargeWindow.Dispatcher.BeginInvoke(new Action(() =>
                {
                    gameListReceived = true;
                    if (priceConfigReceived && gameListReceived)
                    {
                        // 触发UI重新加载
                        RefreshRechargeWindow();
                    }
                }));
            };

            // 刷新充值窗口的方法
            async void RefreshRechargeWindow()
            {
                // 创建一个TaskCompletionSource来等待布局更新完成
                var layoutUpdatedTcs = new TaskCompletionSource<bool>();
                
                // 添加布局更新完成的事件处理器
                EventHandler layoutUpdatedHandler = null;
                // LayoutUpdated fires on every layout pass. The handler detaches on its first call
                // so that each wait completes once.
                layoutUpdatedHandler = (s, args) => {
                    rechargeWindow.LayoutUpdated -= layoutUpdatedHandler;
                    layoutUpdatedTcs.TrySetResult(true);
                };
                rechargeWindow.LayoutUpdated += layoutUpdatedHandler;
                
                // 等待布局更新完成
                await layoutUpdatedTcs.Task;
                
                // 找到游戏选择区域中的第一个RadioButton
                var gameRadioButtons = RechargeWindow.FindVisualChildren<System.Windows.Controls.RadioButton>(rechargeWindow)
                    .Where(rb => rb.GroupName == "GameSelection")
                    .ToList();
                
                // 如果找到了，模拟用户点击第一个选项来触发完整逻辑
                if (gameRadioButtons.Count > 0)
                {
                    // 设置第一个游戏选项为选中状态（这将触发Checked事件）
                    gameRadioButtons[0].IsChecked = true;
                
                    // 再次等待布局更新，确保第一个游戏的服务器列表已经加载
                    layoutUpdatedTcs = new TaskCompletionSource<bool>();
                    // The handler removed itself after the last wait, so it is added again. It
                    // reads the layoutUpdatedTcs variable, not the old instance, so this time it
                    // completes the new source.
                    rechargeWindow.LayoutUpdated += layoutUpdatedHandler;
                    await layoutUpdatedTcs.Task;
                    
                    // 找到服务器选择区域中的第一个RadioButton
                    var serverRadioButtons = RechargeWindow.FindVisualChildren<System.Windows.Controls.RadioButton>(rechargeWindow)
                        .Where(rb => rb.GroupName == "ServerSelection")
                        .ToList();
                    
                    if (serverRadioButtons.Count > 0)
                    {
                        // 设置第一个服务器选项为选中状态
                        serverRadioButtons[0].IsChecked = true;

                        // 等待服务器选择后的布局更新
                        layoutUpdatedTcs = new TaskCompletionSource<bool>();
                        rechargeWindow.LayoutUpdated += layoutUpdatedHandler;
                        await layoutUpdatedTcs.Task;
                        
                        // 触发DefaultServerSelected逻辑，设置SelectedCard属性
                        if (rechargeWindow.ExclusiveCards?.Count > 0)
                        {
                            rechargeWindow.SelectedCard = rechargeWindow.ExclusiveCards[0];
                        }
                    }
                }
                
                // 更新TaskCompletionSource，表示所有更新完成
                tcs.TrySetResult(true);
            }

            // 注册事件
            TcpClientHandler.OnPriceConfigUpdated += priceConfigHandler;
            TcpClientHandler.OnExclusiveGameDataReceived += gameListHandler;

            // 确保在窗口关闭时取消事件订阅
            rechargeWindow.Closed += (s, args) => {
                TcpClientHandler.OnPriceConfigUpdated -= priceConfigHandler;
                TcpClientHandler.OnExclusiveGameDataReceived -= gameListHandler;
                // TrySetCanceled does nothing if the refresh already completed the source, so
                // closing the window never throws here.
                tcs.TrySetCanceled();
            };
            
            // 在显示窗口前预先准备数据
            TcpClientHandler.RequestRechargePriceConfig();
            TcpClientHandler.RequestExclusiveGameData();

            // 异步等待价格配置和游戏列表都已更新并显示窗口
            _ = ShowRechargeWindowWhenReady(rechargeWindow, tcs);
        }

        // 价格配置更新后设置月度套餐选中状态
        private void PreSelectMonthlyCard(RechargeWindow rechargeWindow)
        {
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
                        
                        // Only an unchecked button is set, so the Checked logic does not run again
                        // on every price update.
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

            TcpClientHandler.OnPriceConfigUpdated += priceConfigHandler;

            // 窗口关闭时取消订阅并隐藏遮罩
            rechargeWindow.Closed += (s, args) =>
            {
                TcpClientHandler.OnPriceConfigUpdated -= priceConfigHandler;
                // The mask is hidden here as well, whichever path closed the window.
                MaskLayer.Visibility = Visibility.Collapsed;
            };
        }
        
        // 异步等待价格配置和游戏列表都已更新后显示窗口
        private async Task ShowRechargeWindowWhenReady(RechargeWindow rechargeWindow, TaskCompletionSource<bool> tcs)
        {
            try
            {
                // 等待价格配置和游戏列表都被更新，添加超时处理
                var timeoutTask = Task.Delay(5000); // 5秒超时
                var dataTask = tcs.Task;
                
                // The dialog opens either when the data is ready or after 5 seconds, whichever
                // comes first. On timeout it shows whatever has loaded so far.
                var completedTask = await Task.WhenAny(dataTask, timeoutTask);
                
                if (completedTask == dataTask)
                {
                    // 数据加载成功
                    rechargeWindow.ShowDialog();
                }
                else
                {
                    // 超时，仍然显示窗口但可能需要刷新
                    rechargeWindow.ShowDialog();
                }
            }
            catch (TaskCanceledException)
            {
                // 如果任务被取消（窗口提前关闭），则不做任何处理
            }
            finally
            {
                // 对话框关闭时隐藏遮罩
                MaskLayer.Visibility = Visibility.Collapsed;
            }
        }

        // 滚动视图预览鼠标滚轮事件处理方法
        private void ScrollViewer_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            if (sender is ScrollViewer scrollViewer)
            {
                // 计算滚动偏移量并设置新位置
                double offset = e.Delta > 0 ? -54 : 54;
                scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset + offset);
                // Marking the event handled also stops the ScrollViewer's own wheel scrolling, so
                // only this step applies.
                e.Handled = true;  // 防止事件向上传播
            }
        }
    }
}
