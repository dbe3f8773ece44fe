/*
 * Lists the shared exclusive nodes in a window that plays an open animation on load and a close
 * animation before it really closes. The list follows GlobalData.Instance.ExclusiveNodes and
 * rebinds whenever that property is replaced, and it unsubscribes on Closed. Every close path
 * inside the class begins the storyboard, and the storyboard's Completed handler performs the real
 * close.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using System.Net.Http;

namespace CallaRio
{
    public partial class MyExclusiveWindow : Window
    {
        /// <summary>
        /// Set once in the constructor. Its Completed handler calls base.Close, so beginning it is
        /// how the window closes.
        /// </summary>
        private Storyboard _closeStoryboard;
        
        public MyExclusiveWindow()
        {
            InitializeComponent();
            UIScaleManager.Instance.RegisterWindow(this);
            ExclusiveListView.ItemsSource = GlobalData.Instance.ExclusiveNodes;
            

            // ItemsSource holds the collection object it was given, so without this rebind a
            // replaced ExclusiveNodes would leave the list showing the old one.
            PropertyChangedEventHandler rebind = (s, e) =>
            {
                if (e.PropertyName == nameof(GlobalData.ExclusiveNodes))
                {
                    ExclusiveListView.ItemsSource = GlobalData.Instance.ExclusiveNodes;
                }
            };
            GlobalData.Instance.PropertyChanged += rebind;
            // 关闭时退订，单例不再持有本窗口 / unsubscribed on close, so the singleton no longer holds this window
            this.Closed += (s, e) => GlobalData.Instance.PropertyChanged -= rebind;
            
            this.Loaded += (s, e) =>
            {
                var openStoryboard = (Storyboard)this.FindResource("WindowOpenAnimation");
                openStoryboard?.Begin(this);
            };
            
            _closeStoryboard = (Storyboard)this.FindResource("WindowCloseAnimation");
            if (_closeStoryboard != null)
            {
                _closeStoryboard.Completed += (s, e) =>
                {
                    base.Close();
                };
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            if (_closeStoryboard != null)
                _closeStoryboard.Begin(this);
            else
                this.Close();
        }

        private void BuyExclusiveButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        
        /// <summary>
        /// Hides Window.Close with new, so code holding this window as a plain Window calls
        /// base.Close and skips the animation.
        /// </summary>
        public new void Close()
        {
            if (_closeStoryboard != null)
                _closeStoryboard.Begin(this);
            else
                base.Close();
        }
    }
}
