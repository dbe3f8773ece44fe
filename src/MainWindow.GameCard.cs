/*
 * Builds one clickable card for a game in the main window's game list: an image or a dark
 * fallback, a bottom gradient, the name, a hover layer holding an accelerate button, and a delete
 * button. Hover handlers share a captured isMouseOver flag to fade the layer, scale the card and
 * toggle a shadow. The accelerate button requires login, then looks up the game's server and node
 * in the games JSON. If both are present it switches to tab index 2 and queues the start handler;
 * otherwise it opens the accelerate window. Clicking the hover layer switches to that tab without
 * starting, and the delete button removes the game and saves.
 */
#pragma warning disable CS8669 // 为空性注释资格的错误:可能已针对编译使用源生成器关闭它们
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Runtime.CompilerServices;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using CallaRio.Models;
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Net.Http;
using System.Security.Cryptography;
using ZXing;

namespace CallaRio
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
            private Border CreateGameCard(Game game)
            {
                Border card = new Border
                {
                    Style = (Style)FindResource("GameCardStyle"),
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                
                // Each card gets its own ScaleTransform so the hover animations can target ScaleX
                // and ScaleY. The centre origin makes the card grow evenly on all sides: at 1.04,
                // a 275-wide card becomes 286 wide, 5.5 units more on each side.
                card.RenderTransform = new System.Windows.Media.ScaleTransform(1, 1);
                card.RenderTransformOrigin = new Point(0.5, 0.5);
                
                // The clip rectangle is fixed at 275 by 350 with 10-unit corners, so the image and
                // overlays are cut to rounded corners at that size whatever the card's measured
                // size is.
                card.Clip = new System.Windows.Media.RectangleGeometry
                {
                    RadiusX = 10,
                    RadiusY = 10,
                    Rect = new Rect(0, 0, 275, 350)
                };

                Grid gameCardGrid = new Grid();
                
                Image gameImage = new Image
                {
                    Stretch = Stretch.UniformToFill
                };
                // A null result and an exception are handled the same way: the image is collapsed
                // and the grid shows a flat dark background instead.
                try
                {
                    var bitmapImage = LoadGameImage(game.imageUrl);
                    if (bitmapImage != null)
                    {
                        gameImage.Source = bitmapImage;
                    }
                    else
                    {
                        gameCardGrid.Background = new SolidColorBrush(Color.FromRgb(26, 29, 35)); 
                        gameImage.Visibility = Visibility.Collapsed; 
                    }
                }
                catch
                {
                    gameCardGrid.Background = new SolidColorBrush(Color.FromRgb(26, 29, 35)); 
                    gameImage.Visibility = Visibility.Collapsed; 
                }
                // The gradient stays transparent over the top 60% of the card, then darkens to
                // alpha 204 (about 80% black) at the bottom edge, under the name text.
                Border overlay = new Border
                {
                    Background = new LinearGradientBrush
                    {
                        StartPoint = new Point(0, 0),
                        EndPoint = new Point(0, 1),
                        GradientStops = new GradientStopCollection
                        {
                            new GradientStop(Color.FromArgb(0, 0, 0, 0), 0.6),
                            new GradientStop(Color.FromArgb(204, 0, 0, 0), 1)
                        }
                    }
                };

                // The layer is 60% black (alpha 153), but it starts at opacity 0 and collapsed, so
                // it takes no clicks until MouseEnter makes it visible.
                Border hoverOverlay = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(153, 0, 0, 0)), 
                    Opacity = 0, 
                    Visibility = Visibility.Collapsed,
                    Cursor = System.Windows.Input.Cursors.Hand
                };

                StackPanel hoverButtonPanel = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center
                };

                Button accelerateButton = new Button
                {
                    Content = "立即加速",
                    Style = (Style)FindResource("AccelerateButtonStyle"),
                    Width = 160, 
                    Height = 45, 
                    Margin = new Thickness(0, 150, 0, 20)
                };
                
                // Click is a bubbling routed event; marking it handled keeps ancestors of the card
                // from reacting to the same click.
                accelerateButton.Click += (s, e) => 
                {
                    e.Handled = true;  
                    // When not logged in, the mask is shown only while the modal login dialog
                    // blocks. The handler then returns, so the user has to click again after
                    // logging in.
                    if (!GlobalData.Instance.IsLoggedIn)
                    {
                        var loginWindow = new LoginWindow();
                        loginWindow.Owner = this;
                        MaskLayer.Visibility = Visibility.Visible; 
                        loginWindow.ShowDialog();
                        MaskLayer.Visibility = Visibility.Collapsed; 
                        return;
                    }
                    try{
            if (TipsBanner != null) TipsBanner.Visibility = Visibility.Hidden;
            if (TipsBackground != null) TipsBackground.Visibility = Visibility.Hidden;
            if (TipsText != null) TipsText.Visibility = Visibility.Hidden;
            if (GameLinksPanel1 != null) GameLinksPanel1.Visibility = Visibility.Hidden;
            if (GameLinksPanel2 != null) GameLinksPanel2.Visibility = Visibility.Hidden;
                        // The games JSON is read as dynamic. If servers is an empty array,
                        // indexing [0] throws and the catch below falls back to
                        // OpenAccelerateWindow; a missing game key leaves the condition false and
                        // reaches the same call.
                        string gamesJson = ConfigManager.ReadGamesJson();
                        dynamic gamesConfig = JsonConvert.DeserializeObject(gamesJson);
                        if(gamesConfig?.servers != null && gamesConfig.servers[0]?.game_nodes != null && 
                           gamesConfig.servers[0].game_nodes[game.name] != null)
                        {
                            dynamic gameNode = gamesConfig.servers[0].game_nodes[game.name];
                            string serverName = gameNode.server_name;
                            string nodeName = gameNode.node_name;
                            // A missing or empty server_name or node_name skips the direct start
                            // and falls through to OpenAccelerateWindow.
                            if (!string.IsNullOrEmpty(serverName) && !string.IsNullOrEmpty(nodeName))
                            {
                                MainTabControl.SelectedIndex = 2;
                                SuccessPageTitle.Text = game.name;
                                
                                try
                                {
                                    var bitmapImage = LoadGameImage(game.imageUrl);
                                    if (bitmapImage != null)
                                    {
                                        SuccessPageImage.Source = bitmapImage;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    
                                }
                                
                                var txtServerInfo = this.FindName("ServerInfoText") as TextBlock;
                                if (txtServerInfo != null)
                                {
                                    // Only a GameMo of exactly 1 gives the first mode text; any
                                    // other value, including 0, gives the second.
                                    string modeText = GlobalData.Instance.GameMo == 1 ? "模式一" : "模式二";
                                    txtServerInfo.Text = serverName + " - " + nodeName + " - " + modeText;
                                }
                                
                                // These globals are set before the start handler is queued,
                                // because that handler runs later and can only learn the selection
                                // from them.
                                GlobalData.Instance.CurrentGameName = game.name;
                                GlobalData.Instance.CurrentServerName = serverName;
                                GlobalData.Instance.CurrentNodeName = nodeName;
                                // Background priority runs the start handler after the pending
                                // layout and render work from the tab switch, so the success page
                                // is drawn before acceleration begins.
                                this.Dispatcher.BeginInvoke(new Action(() => {
                                    StartAccelerateButton_Click(null, null);
                                }), System.Windows.Threading.DispatcherPriority.Background);
                                return; 
                            }
                        }
                        OpenAccelerateWindow(game);
                    }
                    catch 
                    {
                        OpenAccelerateWindow(game);
                    }
                };
                hoverButtonPanel.Children.Add(accelerateButton);
                hoverOverlay.Child = hoverButtonPanel;
                // Marking this handled stops the press from bubbling to the card's own
                // MouseLeftButtonDown, which would otherwise also open the accelerate window. Only
                // clicks outside this layer, such as on the name text drawn above it, reach that
                // handler.
                hoverOverlay.MouseLeftButtonDown += (s, e) => 
                {
                    e.Handled = true;  
                    if (TipsBanner != null) TipsBanner.Visibility = Visibility.Hidden;
                    if (TipsBackground != null) TipsBackground.Visibility = Visibility.Hidden;
                    if (TipsText != null) TipsText.Visibility = Visibility.Hidden;
                    if (GameLinksPanel1 != null) GameLinksPanel1.Visibility = Visibility.Hidden;
                    if (GameLinksPanel2 != null) GameLinksPanel2.Visibility = Visibility.Hidden;
                    MainTabControl.SelectedIndex = 2;
                    SuccessPageTitle.Text = game.name;
                    try
                    {
                        var bitmapImage = LoadGameImage(game.imageUrl);
                        if (bitmapImage != null)
                        {
                            SuccessPageImage.Source = bitmapImage;
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                    // Unlike the accelerate button, this path switches tabs whether or not a node
                    // is configured; the config only decides the server text and the request
                    // argument.
                    try
                    {
                        string gamesJson = ConfigManager.ReadGamesJson();
                        dynamic gamesConfig = JsonConvert.DeserializeObject(gamesJson);
                        var txtServerInfo = this.FindName("ServerInfoText") as TextBlock;
                        // If ServerInfoText cannot be found, neither the text nor the request is
                        // produced, and the globals keep their earlier values.
                        if(txtServerInfo != null)
                        {
                            if (gamesConfig?.servers != null && 
                                gamesConfig.servers[0]?.game_nodes != null && 
                                gamesConfig.servers[0].game_nodes[game.name] != null)
                            {
                                dynamic gameNode = gamesConfig.servers[0].game_nodes[game.name];
                                string serverName = gameNode.server_name;
                                string nodeName = gameNode.node_name;
                                if (!string.IsNullOrEmpty(serverName) && !string.IsNullOrEmpty(nodeName))
                                {
                                    string modeText = GlobalData.Instance.GameMo == 1 ? "模式一" : "模式二";
                                    txtServerInfo.Text = serverName + " - " + nodeName + " - " + modeText;
                                    GlobalData.Instance.CurrentGameName = game.name;
                                    GlobalData.Instance.CurrentServerName = serverName;
                                    GlobalData.Instance.CurrentNodeName = nodeName;
                                    
                                    // The request text joins the game and server, for example game
                                    // "Foo" on server "HK" gives "Foo(HK)". The return skips the
                                    // fallback request below.
                                    DllApi.SendRequest(3001, GlobalData.SecretKey, 31, 0, game.name + "(" + serverName + ")", null, -1);
                                    return;
                                }
                            }
                            // When no usable node exists, the Current* globals are left unchanged
                            // and the request carries only the game name, or an empty string when
                            // the name is null.
                            txtServerInfo.Text = "请选择区服节点";
                            DllApi.SendRequest(3001, GlobalData.SecretKey, 31, 0, (game.name == null) ? "" : game.name, null, -1);
                        }
                    }
                    catch (Exception ex)
                    {
                        // 配置读不出时按未选节点处理 / an unreadable config counts as no node chosen
                        ServerInfoText.Text = "请选择区服节点";
                        DllApi.SendRequest(3001, GlobalData.SecretKey, 31, 0, (game.name == null) ? "" : game.name, null, -1);
                    }
                };

                Button deleteButton = new Button
                {
                    Content = "✕",
                    FontSize = 14,
                    Width = 28,
                    Height = 28,
                    Style = (Style)FindResource("CircularButtonStyle"),
                    Background = new SolidColorBrush(Color.FromArgb(100, 128, 128, 128)),
                    Foreground = System.Windows.Media.Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 8, 8, 0), 
                    Visibility = Visibility.Collapsed
                };
                
                deleteButton.Click += (s, e) => 
                {
                    e.Handled = true;  
                    // Remove returns false when the game is no longer in the list, so a repeated
                    // click does not save or refresh again. Saving comes before UpdateGameCards so
                    // the stored list matches the list the cards are rebuilt from.
                    if (_games.Remove(game))
                    {
                        SaveGames();
                        UpdateGameCards();
                    }
                };
                
                TextBlock nameText = new TextBlock
                {
                    Text = game.name,
                    Foreground = System.Windows.Media.Brushes.White,
                    FontSize = 20,
                    FontWeight = FontWeights.Bold,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(15),
                    VerticalAlignment = VerticalAlignment.Bottom
                };
                
                // Later children draw on top and are hit-tested first. The name text and the
                // delete button sit above the hover layer, so they stay visible and clickable
                // while it is shown.
                gameCardGrid.Children.Add(gameImage);
                gameCardGrid.Children.Add(overlay);
                gameCardGrid.Children.Add(hoverOverlay);
                gameCardGrid.Children.Add(nameText);
                gameCardGrid.Children.Add(deleteButton);
                card.Child = gameCardGrid;

                // 添加鼠标事件处理
                bool isMouseOver = false;
                // The layer is made visible before its fade-in starts; a collapsed element would
                // animate opacity but still not show or take clicks.
                card.MouseEnter += (s, e) =>
                {
                    isMouseOver = true;
                    hoverOverlay.Visibility = Visibility.Visible;
                    deleteButton.Visibility = Visibility.Visible;
                    
                    // With no From value, each animation starts from the current animated value,
                    // so entering or leaving midway through a fade or scale reverses smoothly
                    // instead of jumping.
                    var opacityAnimation = new DoubleAnimation
                    {
                        To = 1,
                        Duration = TimeSpan.FromMilliseconds(200)
                    };
                    hoverOverlay.BeginAnimation(UIElement.OpacityProperty, opacityAnimation);
                    
                    var scaleAnimation = new DoubleAnimation
                    {
                        To = 1.04,
                        Duration = TimeSpan.FromMilliseconds(200)
                    };
                    card.RenderTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, scaleAnimation);
                    card.RenderTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, scaleAnimation);
                    
                    // The shadow is assigned instantly rather than animated, and MouseLeave clears
                    // it again.
                    card.Effect = new DropShadowEffect
                    {
                        Color = Colors.Black,
                        Direction = 315,
                        BlurRadius = 20,
                        ShadowDepth = 10,
                        Opacity = 0.5
                    };
                };

                card.MouseLeave += (s, e) =>
                {
                    // Clearing the flag here lets the fade-out's Completed callback tell whether
                    // the pointer has since come back.
                    isMouseOver = false;
                    
                    deleteButton.Visibility = Visibility.Collapsed;
                    
                    var opacityAnimation = new DoubleAnimation
                    {
                        To = 0,
                        Duration = TimeSpan.FromMilliseconds(200)
                    };
                    // The layer is collapsed only after the fade-out finishes, and only if the
                    // pointer has not re-entered; otherwise a quick leave and re-enter would hide
                    // a layer the new MouseEnter had just shown.
                    opacityAnimation.Completed += (sender, args) =>
                    {
                        if (!isMouseOver) hoverOverlay.Visibility = Visibility.Collapsed;
                    };
                    hoverOverlay.BeginAnimation(UIElement.OpacityProperty, opacityAnimation);
                    
                    // 取消放大动画
                    var scaleAnimation = new DoubleAnimation
                    {
                        To = 1,
                        Duration = TimeSpan.FromMilliseconds(200)
                    };
                    card.RenderTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, scaleAnimation);
                    card.RenderTransform.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, scaleAnimation);

                    card.Effect = null;
                };

                // This handler runs only for presses that no child marked handled, such as on the
                // name text or image while the hover layer is collapsed.
                card.MouseLeftButtonDown += (s, e) => OpenAccelerateWindow(game);

                return card;
            }
    }
}
