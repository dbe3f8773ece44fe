/*
 * Drives a recharge dialog in which the user picks a subscription, timed or game-specific card, a
 * payment method and, for game-specific cards, a game and server, and is shown a payment QR code.
 * The constructor subscribes to two static TcpClientHandler events: price configuration updates
 * rewrite the card collections and payment options, and QR code URLs are rendered into an image.
 * Checking a card radio button sets SelectedCard and calls TriggerRecharge. TriggerRecharge builds
 * an order number and a delimited request string, then sends it through DllApi and waits for the
 * QR code event. Dragging the title bar moves this window and its owner together, and closing the
 * window removes the static event subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using CallaRio.Models;
using System.IO;
using ZXing;
using ImageFormat = System.Drawing.Imaging.ImageFormat;
using System.Diagnostics;

namespace CallaRio
{
    public partial class RechargeWindow : Window
    {
        /// <summary>
        /// Drag state captured on title-bar mouse down and read by OnMouseMove, so the window and
        /// its owner move by the same delta measured in screen coordinates.
        /// </summary>
        private bool isDragging;
        private Point startPoint;
        private Point startWindowPoint;
        private Point startMainWindowPoint;
        private Window mainWindow;
        private RadioButton lastSelectedCard; // 跟踪最后选中的卡片

        /// <summary>
        /// Backing field for SelectedCard; only the property setter should assign it, so the
        /// IsSelected flags and the displayed amount stay in step.
        /// </summary>
        private RechargeCardItem _selectedCard;
        public RechargeCardCollection MonthlyCards { get; private set; }
        public RechargeCardCollection PointCards { get; private set; }
        public RechargeCardCollection ExclusiveCards { get; private set; } // 专享卡片集合
        /// <summary>
        /// Assigning a card clears IsSelected on the previous card, sets it on the new one and
        /// refreshes the order amount; assigning null shows ¥ 0.00.
        /// </summary>
        public RechargeCardItem SelectedCard
        {
            get { return _selectedCard; }
            set
            {
                // Reassigning the same card is a no-op, so repeated Checked events do not rewrite
                // the amount text.
                if (_selectedCard != value)
                {
                    if (_selectedCard != null)
                    {
                        _selectedCard.IsSelected = false;
                    }
                    _selectedCard = value;
                    if (_selectedCard != null)
                    {
                        _selectedCard.IsSelected = true;
                        UpdateOrderAmount(_selectedCard.Price);
                    }
                    else // 如果没有选中卡片，重置金额为0
                    {
                        UpdateOrderAmount(0);
                    }
                }
            }
        }

        /// <summary>
        /// Raised by TriggerRecharge with the card type, index, price, chosen payment method, title
        /// and duration before the payment request is sent.
        /// </summary>
        public event EventHandler<RechargeEventArgs> RechargeRequested;

        // 游戏和服务器相关属性
        public ObservableCollection<GameNameItem> originalGameList; // 保存原始游戏列表
        private string selectedGame = ""; // 保存选中的游戏
        private string selectedServer = ""; // 保存选中的显示用服务器名称
        private string selectedServerOriginal = ""; // 保存选中的服务器原始名称，用于API请求和写入订单编号

        // 构造函数，showExclusive表示是否默认显示专享页
        public RechargeWindow(Window owner, bool showExclusive = false)
        {
            // InitializeComponent must run first so the named XAML elements used below and in the
            // Loaded handler exist.
            InitializeComponent();

            mainWindow = owner;
            Owner = owner;

            UIScaleManager.Instance.RegisterWindow(this);

            // Caps the window at the virtual screen, which spans all monitors, so UI scaling
            // cannot grow it beyond the desktop.
            MaxHeight = SystemParameters.VirtualScreenHeight;
            MaxWidth = SystemParameters.VirtualScreenWidth;

            // 初始化充值卡集合
            MonthlyCards = RechargeCardCollection.CreateMonthlyCards();
            PointCards = RechargeCardCollection.CreatePointCards();
            // 初始化专享卡集合
            ExclusiveCards = RechargeCardCollection.CreateExclusiveCards();

            // 订阅价格配置更新事件
            TcpClientHandler.OnPriceConfigUpdated += OnPriceConfigUpdated;
            // 订阅二维码URL接收事件
            TcpClientHandler.QRCodeUrlReceived += OnQRCodeUrlReceived;

            // Work that needs the measured Width/Height and the templated visual tree is deferred
            // to Loaded. This handler centres the window on its owner, starts the open animation,
            // chooses the default tab, hooks the card radio buttons and then requests prices.
            Loaded += (s, e) =>
            {
                //安置居中
                double left = owner.Left + (owner.Width - Width) / 2;
                // Centres on the owner, for example an owner at Left 100 with Width 1000 and a
                // dialog Width of 600 gives Left = 100 + (1000 - 600) / 2 = 300.
                double top = owner.Top + (owner.Height - Height) / 2;
                this.Left = left;
                this.Top = top;
                LoadingText.Text = "正在生成二维码...";
                LoadingText.Visibility = Visibility.Visible;
                // The loading text is made visible before any card is chosen, so the QR area shows
                // the generating message until OnQRCodeUrlReceived replaces it.
                var storyboard = (Storyboard)FindResource("WindowOpenAnimation");
                storyboard.Begin(this);

                // 设置默认选项
                if (showExclusive) {
                    ExclusiveButton.IsChecked = true;
                    MonthlyCardContent.Visibility = Visibility.Collapsed;
                    PointCardContent.Visibility = Visibility.Collapsed;
                    ExclusiveContent.Visibility = Visibility.Visible;
                } else {
                    MonthlyCardButton.IsChecked = true;
                    MonthlyCardContent.Visibility = Visibility.Visible;
                    PointCardContent.Visibility = Visibility.Collapsed;
                    ExclusiveContent.Visibility = Visibility.Collapsed;
                }

                // 为所有内容区域添加RadioButton事件处理
                AddCardSelectionHandlersForContent(MonthlyCardContent);
                AddCardSelectionHandlersForContent(PointCardContent);
                AddCardSelectionHandlersForContent(ExclusiveContent);
                UpdateUserInfo();

                // 初始化时发送请求获取价格配置
                RequestPriceConfig();
                // DataContext is set to the window itself so XAML bindings can reach MonthlyCards,
                // PointCards, ExclusiveCards and SelectedCard.
                this.DataContext = this;
            };
        }

        /// <summary>
        /// The two TcpClientHandler events are static, so without unsubscribing here they would
        /// keep this closed window reachable and keep invoking its handlers against disposed UI.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            (Owner as MainWindow)?.HideMaskLayer();
            
            // 取消事件订阅
            TcpClientHandler.OnPriceConfigUpdated -= OnPriceConfigUpdated;
            TcpClientHandler.QRCodeUrlReceived -= OnQRCodeUrlReceived;
        }

        /// <summary>
        /// Records the pointer in screen coordinates and both windows' starting positions, then
        /// captures the mouse so moves outside the title bar still reach OnMouseMove.
        /// </summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                isDragging = true;
                startPoint = e.GetPosition(null);
                // Converting to screen coordinates matters because window-relative points shift as
                // the window itself moves during the drag.
                startPoint = PointToScreen(startPoint);
                startWindowPoint = new Point(this.Left, this.Top);
                // The owner's start position is stored too, because OnMouseMove shifts the owner
                // by the same offset to keep the two windows aligned.
                startMainWindowPoint = new Point(mainWindow.Left, mainWindow.Top);
                CaptureMouse();
            }
        }

        /// <summary>
        /// Each move applies the total offset from the drag start rather than an incremental step,
        /// so for example a pointer moved from (500, 300) to (540, 320) puts both windows 40 right
        /// and 20 down from where they started.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (isDragging && e.LeftButton == MouseButtonState.Pressed)
            {
                Point currentPoint = e.GetPosition(null);
                currentPoint = PointToScreen(currentPoint);
                Vector difference = currentPoint - startPoint;
                this.Left = startWindowPoint.X + difference.X;
                this.Top = startWindowPoint.Y + difference.Y;
                mainWindow.Left = startMainWindowPoint.X + difference.X;
                mainWindow.Top = startMainWindowPoint.Y + difference.Y;
            }
        }

        /// <summary>
        /// Any left-button release ends the drag and frees the mouse capture taken in
        /// TitleBar_MouseLeftButtonDown.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            isDragging = false;
            ReleaseMouseCapture();
        }

        /// <summary>
        /// Hides the owner's mask immediately, while the window itself closes only after the close
        /// animation finishes.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            (Owner as MainWindow)?.HideMaskLayer();
            PlayCloseAnimation();
        }

        /// <summary>
        /// Close is called from the storyboard's Completed event, so the window stays open until
        /// the animation has run.
        /// </summary>
        private void PlayCloseAnimation()
        {
            var storyboard = (Storyboard)FindResource("WindowCloseAnimation");
            storyboard.Completed += (s, _) => Close();
            storyboard.Begin(this);
        }

        private void RechargeCard_Click(object sender, MouseButtonEventArgs e)
        {
            MessageBox.Show("充值功能开发中...", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void AddCardSelectionHandlers()
        {
            AddCardSelectionHandlersForContent(MonthlyCardContent);
            AddCardSelectionHandlersForContent(PointCardContent);
            AddCardSelectionHandlersForContent(ExclusiveContent);
        }

        /// <summary>
        /// Walks the visual tree of one content panel and hooks only radio buttons in the three
        /// card groups, so payment, game and server radio buttons keep their own handlers.
        /// </summary>
        private void AddCardSelectionHandlersForContent(DependencyObject content)
        {
            // 为内容区域中的所有RadioButton添加选中事件
            var radioButtons = FindVisualChildren<RadioButton>(content).ToList();
            foreach (var radioButton in radioButtons)
            {
                // 只处理充值卡片的RadioButton（排除支付方式的RadioButton）
                if (radioButton.GroupName == "MonthlyCards" || radioButton.GroupName == "PointCards" || radioButton.GroupName == "ExclusiveCards")
                {
                    // Removing before adding makes the call idempotent, which matters because it
                    // runs again every time a tab is checked and the handler must fire only once
                    // per check.
                    radioButton.Checked -= RadioButton_Checked; // 先移除可能存在的事件处理器
                    radioButton.Checked += RadioButton_Checked;
                }
            }
        }

        /// <summary>
        /// A checked card radio button's DataContext must be a RechargeCardItem. That card becomes
        /// SelectedCard and its price is shown, then a payment QR code is requested at once.
        /// lastSelectedCard keeps the button itself for the visual-tree lookups in
        /// GetSelectedCardInfo.
        /// </summary>
        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            lastSelectedCard = sender as RadioButton;
            if (lastSelectedCard != null)
            {
                var card = lastSelectedCard.DataContext as RechargeCardItem;
                if (card != null)
                {
                    SelectedCard = card;
                    UpdateOrderAmount(card.Price);
                    // 选中卡片后自动触发充值请求
                    TriggerRecharge();
                }
            }
        }

        // 获取指定类型和索引的卡片
        public RechargeCardItem GetCardByTypeAndIndex(int type, int index)
        {
            // Type 1 maps to MonthlyCards, 2 to PointCards and 3 to ExclusiveCards; an unknown
            // type or an index outside the collection returns null rather than throwing.
            if (type == 1 && index >= 0 && index < MonthlyCards.Count)
            {
                return MonthlyCards[index];
            }
            else if (type == 2 && index >= 0 && index < PointCards.Count)
            {
                return PointCards[index];
            }
            else if (type == 3 && index >= 0 && index < ExclusiveCards.Count)
            {
                return ExclusiveCards[index];
            }
            return null;
        }

        // 查找所有子元素中的某种类型
        public static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            // Depth-first, parent-before-children search of the visual tree, yielding lazily. A
            // null root yields nothing, and elements not yet templated or loaded are not found.
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        yield return (T)child;
                    }

                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }

        // 获取当前选中的卡片的金额
        private decimal GetSelectedCardAmount()
        {
            // Reads the first TextBlock with FontSize 16 inside the last checked card and parses
            // it as a decimal. Missing text, text that does not parse, or no selected card all
            // yield 0.
            if (lastSelectedCard != null)
            {
                // 直接获取金额文本，避免访问可能已释放的对象
                var amountText = FindVisualChildren<TextBlock>(lastSelectedCard)
                    .FirstOrDefault(tb => tb.FontSize == 16)?.Text;

                if (amountText != null && decimal.TryParse(amountText, out decimal amount))
                {
                    return amount;
                }
            }
            return 0;
        }

        // 包月充值按钮选中事件
        private void MonthlyCardButton_Checked(object sender, RoutedEventArgs e)
        {
            // Each tab handler shows its own panel, collapses the other two and rehooks that
            // panel's card buttons, because radio buttons generated later would otherwise have no
            // handler.
            MonthlyCardContent.Visibility = Visibility.Visible;
            PointCardContent.Visibility = Visibility.Collapsed;
            ExclusiveContent.Visibility = Visibility.Collapsed;
            AddCardSelectionHandlersForContent(MonthlyCardContent);
        }

        // 计时卡充值按钮选中事件
        private void PointCardButton_Checked(object sender, RoutedEventArgs e)
        {
            MonthlyCardContent.Visibility = Visibility.Collapsed;
            PointCardContent.Visibility = Visibility.Visible;
            ExclusiveContent.Visibility = Visibility.Collapsed;
            AddCardSelectionHandlersForContent(PointCardContent);
        }

        // 专享按钮选中事件
        private void ExclusiveButton_Checked(object sender, RoutedEventArgs e)
        {
            // Besides switching panels, this queues the step below at Loaded priority so it runs
            // after the game list has been laid out and its radio buttons can be found.
            MonthlyCardContent.Visibility = Visibility.Collapsed;
            PointCardContent.Visibility = Visibility.Collapsed;
            ExclusiveContent.Visibility = Visibility.Visible;
            AddCardSelectionHandlersForContent(ExclusiveContent);

            // 确保游戏选择后第一个服务器允许选中
            this.Dispatcher.BeginInvoke(new Action(() => {
                // 检查是否有游戏已被选中
                var selectedGame = FindVisualChildren<RadioButton>(GameNameGrid)
                    .FirstOrDefault(rb => rb.GroupName == "GameSelection" && rb.IsChecked == true);
                // When no game is checked yet, the first game radio button is checked, which runs
                // GameSelection_Checked and in turn auto-selects that game's first server.
                if (selectedGame == null)
                {
                    // 如果没有游戏被选中，选中第一个
                    var firstGame = FindVisualChildren<RadioButton>(GameNameGrid)
                        .FirstOrDefault(rb => rb.GroupName == "GameSelection");
                    if (firstGame != null)
                    {
                        firstGame.IsChecked = true;
                    }
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        // 请求价格配置
        private void RequestPriceConfig()
        {          
            // 包月卡充值价格配置请求
            DllApi.SendRequest(8001, GlobalData.SecretKey, 3, 0, "", null, -1);
            // 获取各充值按钮详细数据请求
            DllApi.SendRequest(3001, GlobalData.SecretKey, 92, 0, "", null, -1);
        }

        // 价格配置更新回调
        private void OnPriceConfigUpdated(object sender, TcpClientHandler.RechargePriceConfig config)
        {
            // A null configuration is ignored. Otherwise prices are rewritten first, then payment
            // options, then the amount for the already selected card, since its Price object may
            // have just changed.
            if (config == null) return;

            // 更新充值卡片的价格
            UpdateCardPrices(config);

            // 根据能否用支付宝/微信支付来设置支付方式的可选性
            UpdatePaymentMethods(config.AllowedPaymentMethod);

            // 如果有选中的卡片，更新订单金额
            if (SelectedCard != null)
            {
                // The card stays selected across a price update, so only the displayed amount is
                // refreshed here; no new payment request is sent.
                UpdateOrderAmount(SelectedCard.Price);
            }
        }

        // 更新卡片价格
        private void UpdateCardPrices(TcpClientHandler.RechargePriceConfig config)
        {
            // Each collection is updated only if the configuration supplies its section and the
            // collection has at least four cards; only indexes 0–3 are written. The bonus-day
            // lookup keys "1" to "12" follow the card order across the three groups.
            if (config == null) return;

            // 更新月卡价格
            if (config.MonthlyCard != null && MonthlyCards != null && MonthlyCards.Count >= 4)
            {
                // 更新各个月卡的价格
                MonthlyCards[0].Price = config.MonthlyCard.Monthly;
                // The struck-through original price is always the real price times 1.5, for
                // example 30 gives 45.0.
                MonthlyCards[0].OriginalPrice = config.MonthlyCard.Monthly * 1.5M;
                MonthlyCards[0].Duration = (config.MonthlyCard.MonthlyDays).ToString();
                // 设置赠送天数
                MonthlyCards[0].BonusDays = TcpClientHandler.GetBonusDaysFromData(config.RawData, "1");
                // Normalises to a 30-day price: a price of 90 for 90 days gives 90 / 90 * 30 = 30.
                MonthlyCards[0].AveragePrice = config.MonthlyCard.Monthly / config.MonthlyCard.MonthlyDays * 30;

                MonthlyCards[1].Price = config.MonthlyCard.Quarterly;
                MonthlyCards[1].OriginalPrice = config.MonthlyCard.Quarterly * 1.5M;
                MonthlyCards[1].Duration = (config.MonthlyCard.QuarterlyDays).ToString();
                // 设置赠送天数
                MonthlyCards[1].BonusDays = TcpClientHandler.GetBonusDaysFromData(config.RawData, "2");
                MonthlyCards[1].AveragePrice = config.MonthlyCard.Quarterly / config.MonthlyCard.QuarterlyDays * 30;

                MonthlyCards[2].Price = config.MonthlyCard.HalfYear;
                MonthlyCards[2].OriginalPrice = config.MonthlyCard.HalfYear * 1.5M;
                MonthlyCards[2].Duration = (config.MonthlyCard.HalfYearDays).ToString();
                // 设置赠送天数
                MonthlyCards[2].BonusDays = TcpClientHandler.GetBonusDaysFromData(config.RawData, "3");
                MonthlyCards[2].AveragePrice = config.MonthlyCard.HalfYear / config.MonthlyCard.HalfYearDays * 30;

                MonthlyCards[3].Price = config.MonthlyCard.Yearly;
                MonthlyCards[3].OriginalPrice = config.MonthlyCard.Yearly * 1.5M;
                MonthlyCards[3].Duration = (config.MonthlyCard.YearlyDays).ToString();
                // 设置赠送天数
                MonthlyCards[3].BonusDays = TcpClientHandler.GetBonusDaysFromData(config.RawData, "4");
                MonthlyCards[3].AveragePrice = config.MonthlyCard.Yearly / config.MonthlyCard.YearlyDays * 30;
            }

            // 更新点数卡价格
            if (config.PointCard != null && PointCards != null && PointCards.Count >= 4)
            {
                // 更新各个点数卡的价格
                PointCards[0].Price = config.PointCard.Points100;
                PointCards[0].OriginalPrice = config.PointCard.Points100 * 1.5M;
                // The configuration gives seconds, and Duration is shown in hours, for example
                // 7200 seconds gives "2".
                PointCards[0].Duration = (config.PointCard.Points100Seconds / 3600M).ToString();
                // 设置赠送天数
                PointCards[0].BonusDays = TcpClientHandler.GetBonusDaysFromData(config.RawData, "5");
                // Price per hour, computed as price × 3600 ÷ seconds: a price of 10 for 7200
                // seconds gives 36000 / 7200 = 5.
                PointCards[0].AveragePrice = (config.PointCard.Points100 * 3600) / config.PointCard.Points100Seconds;

                PointCards[1].Price = config.PointCard.Points300;
                PointCards[1].OriginalPrice = config.PointCard.Points300 * 1.5M;
                PointCards[1].Duration = (config.PointCard.Points300Seconds / 3600M).ToString();
                // 设置赠送天数
                PointCards[1].BonusDays = TcpClientHandler.GetBonusDaysFromData(config.RawData, "6");
                PointCards[1].AveragePrice = (config.PointCard.Points300 * 3600) / config.PointCard.Points300Seconds;

                PointCards[2].Price = config.PointCard.Points500;
                PointCards[2].OriginalPrice = config.PointCard.Points500 * 1.5M;
                PointCards[2].Duration = (config.PointCard.Points500Seconds / 3600M).ToString();
                // 设置赠送天数
                PointCards[2].BonusDays = TcpClientHandler.GetBonusDaysFromData(config.RawData, "7");
                PointCards[2].AveragePrice = (config.PointCard.Points500 * 3600) / config.PointCard.Points500Seconds;

                PointCards[3].Price = config.PointCard.Points1000;
                PointCards[3].OriginalPrice = config.PointCard.Points1000 * 1.5M;
                PointCards[3].Duration = (config.PointCard.Points1000Seconds / 3600M).ToString();
                // 设置赠送天数
                PointCards[3].BonusDays = TcpClientHandler.GetBonusDaysFromData(config.RawData, "8");
                PointCards[3].AveragePrice = (config.PointCard.Points1000 * 3600) / config.PointCard.Points1000Seconds;
            }

            // 更新专享游戏卡价格
            if (config.Exclusive != null && ExclusiveCards != null && ExclusiveCards.Count >= 4)
            {
                // 更新各个专享卡的价格
                ExclusiveCards[0].Price = config.Exclusive.Monthly;
                ExclusiveCards[0].OriginalPrice = config.Exclusive.Monthly * 1.5M;
                ExclusiveCards[0].Duration = (config.Exclusive.MonthlyDays).ToString();
                // 设置赠送天数
                ExclusiveCards[0].BonusDays = TcpClientHandler.GetBonusDaysFromData(config.RawData, "9");
                // Exclusive cards use the same 30-day averaging as monthly cards, reading from the
                // Exclusive section of the configuration.
                ExclusiveCards[0].AveragePrice = config.Exclusive.Monthly / config.Exclusive.MonthlyDays * 30;

                ExclusiveCards[1].Price = config.Exclusive.Quarterly;
                ExclusiveCards[1].OriginalPrice = config.Exclusive.Quarterly * 1.5M;
                ExclusiveCards[1].Duration = (config.Exclusive.QuarterlyDays).ToString();
                // 设置赠送天数
                ExclusiveCards[1].BonusDays = TcpClientHandler.GetBonusDaysFromData(config.RawData, "10");
                ExclusiveCards[1].AveragePrice = config.Exclusive.Quarterly / config.Exclusive.QuarterlyDays * 30;

                ExclusiveCards[2].Price = config.Exclusive.HalfYear;
                ExclusiveCards[2].OriginalPrice = config.Exclusive.HalfYear * 1.5M;
                ExclusiveCards[2].Duration = (config.Exclusive.HalfYearDays).ToString();
                // 设置赠送天数
                ExclusiveCards[2].BonusDays = TcpClientHandler.GetBonusDaysFromData(config.RawData, "11");
                ExclusiveCards[2].AveragePrice = config.Exclusive.HalfYear / config.Exclusive.HalfYearDays * 30;

                ExclusiveCards[3].Price = config.Exclusive.Yearly;
                ExclusiveCards[3].OriginalPrice = config.Exclusive.Yearly * 1.5M;
                ExclusiveCards[3].Duration = (config.Exclusive.YearlyDays).ToString();
                // 设置赠送天数
                ExclusiveCards[3].BonusDays = TcpClientHandler.GetBonusDaysFromData(config.RawData, "12");
                ExclusiveCards[3].AveragePrice = config.Exclusive.Yearly / config.Exclusive.YearlyDays * 30;
            }
        }

        // 更新用户信息显示
        private void UpdateUserInfo()
        {
        }

        // 更新订单金额
        private void UpdateOrderAmount(decimal amount)
        {
            // Formats with two decimals after a yen sign, for example 30 gives "¥ 30.00"; the null
            // check lets it run when the text block is not available.
            if (OrderAmountText != null)
            {
                OrderAmountText.Text = string.Format("¥ {0:F2}", amount);
            }
        }

        // 更新订单信息
        private void UpdateOrderInfo()
        {
            // 获取当前选中卡片的信息并更新显示
            if (SelectedCard != null)
            {
                // The prefix comes from GetSelectedCardInfo, which reads the panel holding
                // lastSelectedCard, not from SelectedCard.Type. If that lookup gives type 0, the
                // order info becomes an empty string. A timed card with Duration "2" shows
                // "计时-2h".
                string orderInfo = string.Empty;
                var cardInfo = GetSelectedCardInfo();

                // 根据卡片类型获取不同的订单信息
                if (cardInfo.type == 1) // 包月卡
                {
                    orderInfo = $"包月-{SelectedCard.Title}"; // 包月-7天500点卡
                }
                else if (cardInfo.type == 2) // 计时卡
                {
                    orderInfo = $"计时-{SelectedCard.Duration}h"; // 计时-1h计时
                }
                else if (cardInfo.type == 3) // 专享卡
                {
                    orderInfo = $"独享-{SelectedCard.Title}"; // 独享-游戏：7天卡
                }

                // 更新订单信息显示
                if (OrderInfoText != null)
                {
                    OrderInfoText.Text = orderInfo;
                }
            }
            else if (OrderInfoText != null)
            {
                // With no card selected the order info is cleared.
                OrderInfoText.Text = string.Empty;
            }
        }

        // 获取当前选中的卡片信息（类型和索引）
        public (int type, int index) GetSelectedCardInfo()
        {
            // Returns (0, -1) when no card button has been checked yet.
            if (lastSelectedCard == null) return (0, -1);

            // 向上查找父级Grid
            var parent = VisualTreeHelper.GetParent(lastSelectedCard);
            // Climbs to the nearest Grid ancestor. Only the first Grid found is compared with the
            // three content panels, so a card nested inside an inner Grid gets type 0.
            while (parent != null && !(parent is Grid))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }

            if (parent == null) return (0, -1);

            // 检查是哪个内容区域
            int type = 0;
            // Type follows the panel: 1 for monthly, 2 for timed, 3 for exclusive. The index is
            // the card button's own Grid.Column, so cards are assumed to sit in one row.
            if (parent == MonthlyCardContent) type = 1;
            else if (parent == PointCardContent) type = 2;
            else if (parent == ExclusiveContent) type = 3; // 专享卡检测

            // 获取卡片在Grid中的位置（只考虑列索引，因为卡片在同一行）
            int index = Grid.GetColumn(lastSelectedCard);

            return (type, index);
        }

        // 获取卡片信息（仅用于UI显示，保持向后兼容）
        private (string title, string duration) GetCardInfo(RadioButton card)
        {
            // Picks text by font size inside the card template: the first 20-point TextBlock, and
            // the first 14-point TextBlock without a yen sign. Either is an empty string when not
            // found.
            var textBlocks = FindVisualChildren<TextBlock>(card).ToList();
            var amountText = textBlocks.FirstOrDefault(tb => tb.FontSize == 20)?.Text ?? "";
            var durationText = textBlocks.FirstOrDefault(tb =>
                tb.FontSize == 14 && !tb.Text.Contains("¥"))?.Text ?? "";

            return (amountText, durationText);
        }
        
        // 更新支付方式的可选性
        private void UpdatePaymentMethods(int allowedPaymentMethod)
        {
            // Mapping used here: 0 disables both options, 1 enables and checks Alipay only, 2
            // enables and checks WeChat only, and 3 enables both and checks Alipay.
            if (allowedPaymentMethod == 0)
            {
                // 不可选，禁用两个支付方式
                AlipayRadio.IsEnabled = false;
                WeChatRadio.IsEnabled = false;
            }
            else if (allowedPaymentMethod == 1)
            {
                // 仅可用支付宝，启用支付宝，禁用微信
                AlipayRadio.IsEnabled = true;
                AlipayRadio.IsChecked = true;
                WeChatRadio.IsEnabled = false;
            }
            else if (allowedPaymentMethod == 2)
            {
                // 仅可用微信，启用微信，禁用支付宝
                AlipayRadio.IsEnabled = false;
                WeChatRadio.IsEnabled = true;
                WeChatRadio.IsChecked = true;
            }
            else if (allowedPaymentMethod == 3)
            {
                // 都可以选，启用两个支付方式
                AlipayRadio.IsEnabled = true;
                WeChatRadio.IsEnabled = true;
                AlipayRadio.IsChecked = true;
            }
            else
            {
                // 默认情况下，启用两个支付方式
                AlipayRadio.IsEnabled = true;
                // Any other value re-enables both options without changing which one is checked.
                WeChatRadio.IsEnabled = true;
            }
        }
        
        // 支付方式选中事件处理
        private void PaymentMethod_Checked(object sender, RoutedEventArgs e)
        {
            // 当选中支付方式时，重新触发充值
            if (SelectedCard != null)
            {
                // Switching payment method re-requests a QR code only when a card is already
                // selected, since the request needs the card's type, index and price.
                TriggerRecharge();
            }
        }

        // 生成带随机数的时间戳订单号
        private string GenerateTimeStampWithRandom()
        {
            // Builds a 24-digit order number from a 14-digit local timestamp plus 10 random
            // digits, for example 20240101120000 followed by 10 digits, and also writes it to the
            // order number box.
            DateTime now = DateTime.Now;
            // 时间戳格式：yyyyMMddHHmmss
            string timestamp = now.ToString("yyyyMMddHHmmss");

            // 生成10位随机数
            Random random = new Random();
            string randomNumber = "";
            for (int i = 0; i < 10; i++)
            {
                randomNumber += random.Next(0, 10).ToString();
            }

            // 组合时间戳和随机数
            string result = timestamp + randomNumber;

            // 写入订单号文本框
            if (OrderNumberText != null)
            {
                // The order number is shown before the request is sent, so the user sees the same
                // value that is embedded after '#' in the payment request.
                OrderNumberText.Text = result;
            }

            return result;
        }

        // 打开用户协议链接
        private void UserAgreement_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute is required to open a URL with the system's default handler; any
            // failure is reported in a message box instead of propagating.
            try
            {
                // 使用默认浏览器打开网址
                string websiteUrl = "https://www.speedhelp.example/faq.html";
                Process.Start(new ProcessStartInfo
                {
                    FileName = websiteUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
                MessageBox.Show("无法打开网页", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // 触发充值请求（根据支付方式选择不同的接口，获取二维码路径）
        public void TriggerRecharge()
        {
            // Every exception is swallowed, so a failure here leaves the loading state shown with
            // no error message. The event is raised and the loading state shown before the phone
            // number is checked. A missing phone number therefore stops only the request itself.
            try
            {
                if (SelectedCard != null)
                {
                    // 更新订单信息
                    UpdateOrderInfo();

                    // 获取充值类型、index和amount
                    int type = SelectedCard.Type;
                    int index = SelectedCard.Index;
                    decimal amount = SelectedCard.Price;
                    
                    // 获取当前clientId
                    int clientId = TcpClientHandler.GetCurrentPriceConfig()?.ClientId ?? 0;
                    
                    // 确定支付方式
                    // 优先从AllowedPaymentMethod获取可选的支付方式
                    var priceConfig = TcpClientHandler.GetCurrentPriceConfig();
                    // With no configuration received yet, 3 is assumed, meaning the UI choice
                    // decides.
                    int allowedPaymentMethod = priceConfig?.AllowedPaymentMethod ?? 3; // 默认为支持两种
                    
                    // 根据可用的支付方式和UI上的选择来确定最终支付方式
                    int paymentMethod;
                    if (allowedPaymentMethod == 3) { // 两种都支持时，使用UI选择
                        // With both methods allowed, Alipay (1) is used when its radio button is
                        // checked and WeChat (2) otherwise. Other allowed values are passed
                        // through unchanged, so 0 matches neither send branch below and no request
                        // is made.
                        paymentMethod = (AlipayRadio != null && WeChatRadio != null) ? 
                            (AlipayRadio.IsChecked == true ? 1 : 2) : 1;
                    } else {
                        // 否则使用配置中指定的支付方式
                        paymentMethod = allowedPaymentMethod;
                    }

                    // 获取选中卡片的标题和时长信息
                    string selectedTitle = SelectedCard.Title; // 从卡片获取标题信息
                    string selectedTime = SelectedCard.Duration; // 从卡片获取时间信息

                    // 触发充值请求事件，传递选中卡片的标题和时长信息
                    RechargeRequested?.Invoke(this, new RechargeEventArgs(type, index, amount, paymentMethod, selectedTitle, selectedTime));
                    // 显示加载中状态
                    ShowQRCodeLoading();
                    // 调用生成时间戳方法，并获取时间戳
                    string timeStamp = GenerateTimeStampWithRandom();

                    // 检查手机号是否存在
                    if(GlobalData.Instance?.UserInfo?.PhoneNumber == null) {
                        // Stops before building the request because the phone number is one of its
                        // fields.
                        Toast.Show(ToastType.Error, "无法获取手机号,请重新登录");
                        return;
                    }

                    // 构造请求数据：clientid + 手机号 + 游戏名(服务器原始名称) + '@' + 金额 + '#' + 订单号
                    int intAmount = (int)amount;
                    // 根据类型确定请求数据中的游戏格式
                    string paymentRequest;
                    // Request format is clientId_phone_game(server)@amount#orderNumber, for
                    // example 5_13800000000_GameA(S1*x)@30#… for an exclusive card. Other card
                    // types send an empty "()" in place of game and server. The amount is cast to
                    // int, which drops any fraction, so 29.9 becomes 29.
                    if(paymentMethod == 1) { // 支付宝
                        if(type == 3) { // 专享卡
                            paymentRequest = $"{clientId}_{GlobalData.Instance.UserInfo.PhoneNumber}_{selectedGame}({selectedServerOriginal})@{intAmount}#{timeStamp}";
                        } else { // 包月卡或计时卡
                            paymentRequest = $"{clientId}_{GlobalData.Instance.UserInfo.PhoneNumber}_()@{intAmount}#{timeStamp}";
                        }
                        // 调用动态码接口（超级会员商品支付接口） - 支付宝
                        DllApi.SendRequest(8888, GlobalData.SecretKey, 1, 0, paymentRequest, null, -1);
                    } else if (paymentMethod == 2) { // 微信
                        // The WeChat amount is the truncated whole amount times 100, so 29.9
                        // becomes 29 and then 2900.
                        intAmount = intAmount * 100; // 微信金额以分为单位
                        // 根据类型确定请求数据中的游戏格式
                        if(type == 3) { // 专享卡
                            paymentRequest = $"{clientId}_{GlobalData.Instance.UserInfo.PhoneNumber}_{selectedGame}({selectedServerOriginal})@{intAmount}#{timeStamp}";
                        } else { // 包月卡或计时卡
                            paymentRequest = $"{clientId}_{GlobalData.Instance.UserInfo.PhoneNumber}_()@{intAmount}#{timeStamp}";
                        }
                        // 调用动态码接口（超级会员商品支付接口） - 微信
                        DllApi.SendRequest(8888, GlobalData.SecretKey, 2, 0, paymentRequest, null, -1);
                    }
                }
            }
            catch (Exception)
            {
                // 忽略异常，避免影响主流程
            }
        }

        // 显示二维码加载中状态
        private void ShowQRCodeLoading()
        {
            // Clears the old QR image and shows the loading text so a stale code cannot be scanned
            // while the new one is pending.
            if (QRCodeImage != null && LoadingText != null)
            {
                QRCodeImage.Source = null; // 清空二维码图片
                LoadingText.Visibility = Visibility.Visible; // 显示加载文本
            }
        }

        // 二维码URL接收回调
        private void OnQRCodeUrlReceived(object sender, string qrCodeUrl)
        {
            // Dispatcher.Invoke marshals to the UI thread whatever thread raises the event. If the
            // QR code cannot be generated, the image stays cleared and the loading text changes to
            // a failure message.
            try
            {
                // 在UI线程中执行
                this.Dispatcher.Invoke(() =>
                {
                    if (QRCodeImage != null && LoadingText != null)
                    {
                        // 生成二维码图片
                        var qrCodeBitmap = GenerateQRCode(qrCodeUrl, 200, 200);

                        // 显示生成的二维码图片
                        if (qrCodeBitmap != null)
                        {
                            // A new image replaces the loading text only when generation
                            // succeeded.
                            QRCodeImage.Source = qrCodeBitmap;
                            LoadingText.Visibility = Visibility.Collapsed; // 隐藏加载文本
                        }
                        else
                        {
                            // 如果生成失败，显示提示
                            LoadingText.Text = "二维码生成失败";
                        }
                    }
                });
            }
            catch (Exception)
            {
                // 忽略异常
                try
                {
                    // The fallback message is itself dispatched inside its own try, so an
                    // exception while showing it is also ignored.
                    this.Dispatcher.Invoke(() =>
                    {
                        if (LoadingText != null)
                        {
                            LoadingText.Text = "二维码加载出错";
                        }
                    });
                }
                catch
                {
                    // 忽略异常
                }
            }
        }

        // 生成二维码图像
        private BitmapSource GenerateQRCode(string content, int width, int height)
        {
            // ZXing renders a width × height QR bitmap with no margin. The bitmap is saved as PNG
            // into memory and decoded into a WPF BitmapImage. Any failure returns null, which the
            // caller shows as a failure message.
            try
            {
                // 创建二维码生成器
                var writer = new ZXing.BarcodeWriter();
                writer.Format = ZXing.BarcodeFormat.QR_CODE;
                writer.Options = new ZXing.Common.EncodingOptions
                {
                    Width = width,
                    Height = height,
                    Margin = 0
                };

                // 生成二维码位图
                var qrCodeBitmap = writer.Write(content);

                // 转换为WPF可用的BitmapSource
                using (var ms = new System.IO.MemoryStream())
                {
                    // 使用PNG格式保存图像
                    qrCodeBitmap.Save(ms, ImageFormat.Png);
                    // The stream must be rewound after Save, or BitmapImage would start reading at
                    // the end and find no image data.
                    ms.Position = 0;

                    var bitmapImage = new BitmapImage();
                    bitmapImage.BeginInit();
                    // OnLoad decodes the whole stream during EndInit, so the image stays valid
                    // after the using block disposes the stream.
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapImage.StreamSource = ms;
                    bitmapImage.EndInit();
                    // Freezing makes the image immutable, so it can be used from a thread other
                    // than the one that created it.
                    bitmapImage.Freeze(); // 冻结对象以便跨线程使用

                    return bitmapImage;
                }
            }
            catch (Exception)
            {
                // 如果生成失败，返回null
                return null;
            }
        }

        // 游戏选择事件
        private void GameSelection_Checked(object sender, RoutedEventArgs e)
        {
            // Stores the chosen game and clears the server so that an earlier game's server cannot
            // leak into the next request. It then builds this game's server list, auto-selects its
            // first server and highlights the chosen game card.
            var radioButton = sender as RadioButton;
            if (radioButton != null)
            {
                var gameItem = radioButton.DataContext as GameNameItem;
                if (gameItem != null)
                {
                    // 保存选中的游戏
                    selectedGame = gameItem.GameName;
                    // Both server fields are cleared together; the first server is assigned again
                    // only after the deferred selection below runs ServerSelection_Checked.
                    selectedServer = ""; // 重置服务器选择（显示用）
                    selectedServerOriginal = ""; // 重置原始服务器选择（API请求用）          

                    // 加载对应游戏的服务器列表并自动选中第一个
                    var gameData = GlobalData.Instance.ExclusiveGameData?.FirstOrDefault(g => g.game_name == selectedGame);
                    // game_qu is split on ',' and blank entries are dropped. The display name is
                    // the part before '*', and the original keeps the whole trimmed entry, so
                    // "A*1,B" gives display names A and B and originals "A*1" and "B".
                    if (gameData != null)
                    {
                        // 解析服务器列表：使用数据的qu成员按','分割得到显示名称，按'*'分割得到原始名称
                        var serverList = new ObservableCollection<GameServerItem>(
                            gameData.game_qu.Split(',')
                                .Where(s => !string.IsNullOrEmpty(s.Trim()))
                                .Select(s => new GameServerItem {
                                    ServerName = s.Split('*')[0].Trim(),      // 显示用的服务器名称（取'*'前的部分）
                                    ServerNameOriginal = s.Trim(),            // 原始服务器名称（包括'*'及后的部分，用于API请求）
                                    IsSelected = false
                                })
                        );

                        // 更新服务器列表
                        if (GameServerGrid != null)
                        {
                            // Containers for the new ItemsSource are generated later, so selecting
                            // the first server is queued at Loaded priority, when its radio
                            // buttons exist in the visual tree.
                            GameServerGrid.ItemsSource = serverList;
                          
                            // 自动选中第一个服务器
                            this.Dispatcher.BeginInvoke(new Action(() => {
                                // Checking the first server radio button raises
                                // ServerSelection_Checked, which stores both server names and
                                // updates the header.
                                var firstServerRadioButton = FindVisualChildren<RadioButton>(GameServerGrid)
                                    .FirstOrDefault(rb => rb.GroupName == "ServerSelection");
                                if (firstServerRadioButton != null)
                                {
                                    firstServerRadioButton.IsChecked = true;
                                }
                            }), System.Windows.Threading.DispatcherPriority.Loaded);
                        }
                    }

                    // 更新顶部选中内容显示（只显示游戏名，不显示服务器）
                    if (SelectedGameText != null)
                    {
                        // Only the game name is shown here; ServerSelection_Checked appends the
                        // server in brackets once one is chosen.
                        SelectedGameText.Text = $"{selectedGame}";
                    }

                    // 重置所有游戏卡片样式
                    ResetGameCardStyles();

                    // 设置当前选中卡片样式为橙色边框
                    var border = radioButton.Template.FindName("border", radioButton) as Border;
                    // The highlight is set directly on the template element named "border", so
                    // ResetGameCardStyles must run first to clear the previously highlighted card.
                    if (border != null)
                    {
                        border.BorderBrush = new SolidColorBrush(Color.FromRgb(237, 156, 76)); // #ED9C4C
                        border.BorderThickness = new Thickness(2);
                    }
                }
            }
        }

        // 重置游戏卡片样式的方法
        private void ResetGameCardStyles()
        {
            // 重置游戏列表中所有游戏卡片为默认样式
            if (GameNameGrid != null && GameNameGrid.ItemsSource != null)
            {
                // Restores every game card's template border to a light background and a 1-pixel
                // grey outline; cards whose template has no element named "border" are left as
                // they are.
                var gameRadioButtons = FindVisualChildren<RadioButton>(GameNameGrid)
                    .Where(rb => rb.GroupName == "GameSelection");

                foreach (var rb in gameRadioButtons)
                {
                    var border = rb.Template.FindName("border", rb) as Border;
                    if (border != null)
                    {
                        border.Background = new SolidColorBrush(Color.FromRgb(250, 250, 250));
                        border.BorderThickness = new Thickness(1);
                        border.BorderBrush = new SolidColorBrush(Color.FromRgb(221, 221, 221));
                    }
                }
            }
        }

        // 服务器选择事件
        private void ServerSelection_Checked(object sender, RoutedEventArgs e)
        {
            // A server counts only once a game is chosen: the server's display and original names
            // are stored, the header shows game(server), and an exclusive card already selected
            // gets a new QR code. With no game chosen, the button is unchecked again.
            var radioButton = sender as RadioButton;
            if (radioButton != null)
            {
                var serverItem = radioButton.DataContext as GameServerItem;
                if (serverItem != null && !string.IsNullOrEmpty(selectedGame))
                {
                    // 保存选中的服务器
                    selectedServer = serverItem.ServerName;
                    // The original name, including any part after '*', is what TriggerRecharge
                    // places inside the brackets of an exclusive-card request.
                    selectedServerOriginal = serverItem.ServerNameOriginal; // 保存原始服务器名称用于API请求

                    // 更新顶部选中内容显示
                    if (SelectedGameText != null)
                    {
                        SelectedGameText.Text = $"{selectedGame}({selectedServer})";
                    }

                    // 如果当前选中的是专享卡，则服务器选择后触发充值请求
                    if (SelectedCard != null && SelectedCard.Type == 3) // 3是专享卡
                    {
                        // Type 3 requests include game and server, so changing the server needs a
                        // new payment request; other card types do not depend on it.
                        TriggerRecharge();
                    }

                    // 重置所有服务器卡片样式
                    ResetServerStyles();

                    // 设置当前选中卡片样式为橙色边框
                    var border = radioButton.Template.FindName("border", radioButton) as Border;
                    if (border != null)
                    {
                        border.BorderBrush = new SolidColorBrush(Color.FromRgb(237, 156, 76)); // #ED9C4C
                        border.BorderThickness = new Thickness(2);
                    }
                }
                else
                {
                    // 如果没有选中游戏，让这个服务器无效（通过设置IsChecked为false）
                    radioButton.IsChecked = false;
                }
            }
        }

        // 重置服务器卡片样式的方法
        private void ResetServerStyles()
        {
            // 重置服务器列表中所有服务器卡片为默认样式
            if (GameServerGrid != null && GameServerGrid.ItemsSource != null)
            {
                // Same restyling as for game cards, applied to the server radio buttons in
                // GameServerGrid.
                var serverRadioButtons = FindVisualChildren<RadioButton>(GameServerGrid)
                    .Where(rb => rb.GroupName == "ServerSelection");

                foreach (var rb in serverRadioButtons)
                {
                    var border = rb.Template.FindName("border", rb) as Border;
                    if (border != null)
                    {
                        border.Background = new SolidColorBrush(Color.FromRgb(250, 250, 250));
                        border.BorderThickness = new Thickness(1);
                        border.BorderBrush = new SolidColorBrush(Color.FromRgb(221, 221, 221));
                    }
                }
            }
        }

        // 搜索游戏方法
        private void SearchGame_Click(System.Object sender, System.Windows.RoutedEventArgs e)
        {
            // Case-insensitive substring match on game names using lower-cased text; an empty or
            // whitespace-only query restores originalGameList.
            string searchText = GameSearchBox.Text.Trim().ToLower();

            // 如果搜索框为空，显示原始列表
            if (string.IsNullOrEmpty(searchText))
            {
                // The full list is restored as the same originalGameList instance, while a search
                // assigns a new filtered collection each time.
                GameNameGrid.ItemsSource = originalGameList;
                return;
            }

            // 过滤包含搜索文本的游戏
            var filteredGameList = new ObservableCollection<GameNameItem>(
                originalGameList.Where(game =>
                    game.GameName.ToLower().Contains(searchText)));

            // 更新显示
            GameNameGrid.ItemsSource = filteredGameList;
        }

        // 处理搜索框按键事件（按下Enter键触发搜索）
        private void GameSearchBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter runs the same search as the button and is marked handled so it does not also
            // reach parent elements.
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                SearchGame_Click(sender, new RoutedEventArgs());
                // 防止事件冒泡
                e.Handled = true;
            }
        }

        // 我的专享按钮点击事件
        private void MyExclusiveButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens modally with this window as owner, so the recharge window stays blocked until
            // that dialog closes.
            var myExclusiveWindow = new MyExclusiveWindow();
            myExclusiveWindow.Owner = this; // 设置父窗口为充值窗口
            myExclusiveWindow.ShowDialog(); // 模态显示
        }
    }
}
