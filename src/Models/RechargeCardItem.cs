/*
 * A bindable model for one recharge card option that raises PropertyChanged when a property's
 * value actually changes, so a bound view refreshes. Setting Price recomputes AveragePrice from
 * Type, Index and Duration: types 1 and 3 divide by a month count taken from Index, and type 2
 * divides by the hours in Duration. Type, Index and Duration should therefore be set before Price,
 * because changing them alone does not recompute the average. Type, Index and Unit are plain
 * auto-properties and raise no notifications.
 */
using System.ComponentModel;

namespace CallaRio.Models
{
    /// <summary>
    /// 充值卡项数据模型
    /// </summary>
    public class RechargeCardItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Selects the averaging rule in CalculateAveragePrice: 1 and 3 use month periods from
        /// Index, 2 uses hours from Duration, and any other value leaves the average equal to
        /// Price.
        /// </summary>
        public int Type { get; set; }

        /// <summary>
        /// For types 1 and 3: 0 is one month, 1 a quarter, 2 half a year and 3 a year; any other
        /// index keeps the full price as the average.
        /// </summary>
        public int Index { get; set; }

        private bool _isSelected;
        private decimal _price;
        private decimal _originalPrice;
        private string _title;
        private string _duration;
        private string _bonusDays;
        private decimal _averagePrice;

        /// <summary>
        /// 额外赠送天数
        /// </summary>
        public string BonusDays
        {
            get => _bonusDays;
            set
            {
                if (_bonusDays != value)
                {
                    _bonusDays = value;
                    OnPropertyChanged(nameof(BonusDays));
                }
            }
        }

        /// <summary>
        /// 卡项标题
        /// </summary>
        public string Title
        {
            get => _title;
            set
            {
                if (_title != value)
                {
                    _title = value;
                    OnPropertyChanged(nameof(Title));
                }
            }
        }

        /// <summary>
        /// 时长
        /// </summary>
        public string Duration
        {
            get => _duration;
            set
            {
                if (_duration != value)
                {
                    _duration = value;
                    OnPropertyChanged(nameof(Duration));
                }
            }
        }

        /// <summary>
        /// 价格
        /// </summary>
        public decimal Price
        {
            get => _price;
            set
            {
                if (_price != value)
                {
                    _price = value;
                    OnPropertyChanged(nameof(Price));
                    // Runs only when the price really changes, so setting Price to its current
                    // value after changing Type, Index or Duration leaves AveragePrice stale.
                    CalculateAveragePrice();
                }
            }
        }

        /// <summary>
        /// 原价
        /// </summary>
        public decimal OriginalPrice
        {
            get => _originalPrice;
            set
            {
                if (_originalPrice != value)
                {
                    _originalPrice = value;
                    OnPropertyChanged(nameof(OriginalPrice));
                }
            }
        }

        /// <summary>
        /// 单位
        /// </summary>
        public string Unit { get; set; }

        /// <summary>
        /// 折合单价
        /// </summary>
        public decimal AveragePrice
        {
            get => _averagePrice;
            set
            {
                if (_averagePrice != value)
                {
                    _averagePrice = value;
                    OnPropertyChanged(nameof(AveragePrice));
                }
            }
        }

        /// <summary>
        /// 是否选中
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }

        /// <summary>
        /// Derives the per-period or per-hour price. For example, Type 1, Index 3 and Price 120
        /// give 120 / 12 = 10.
        /// </summary>
        private void CalculateAveragePrice()
        {
            var average = Price;
            if (Type == 1)
            {
                switch (Index)
                {
                    case 0:
                        average = Price;
                        break;
                    case 1: // 季
                        average = Price / 3;
                        break;
                    case 2: // 半年
                        average = Price / 6;
                        break;
                    case 3: // 年
                        average = Price / 12;
                        break;
                }
            }
            else if (Type == 2)
            {
                // Strips the hour suffix and parses the rest, so Duration "5小时" with Price 20
                // gives 4. A null, non-numeric, zero or negative duration keeps the full price,
                // which also avoids dividing by zero.
                if (int.TryParse(Duration?.Replace("小时", "").Trim(), out int hours) && hours > 0)
                {
                    average = Price / hours;
                }
            }
            else if (Type == 3)
            {
                switch (Index)
                {
                    case 0:
                        average = Price;
                        break;
                    case 1: // 季
                        average = Price / 3;
                        break;
                    case 2: // 半年
                        average = Price / 6;
                        break;
                    case 3: // 年
                        average = Price / 12;
                        break;
                }
            }

            // The setter notifies only when the value differs; the extra call below means
            // listeners hear AveragePrice even when it is unchanged, and twice when it changed.
            AveragePrice = average;
            OnPropertyChanged(nameof(AveragePrice));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling member's name when no argument is passed, and the
        /// null-conditional invoke does nothing when there are no subscribers.
        /// </summary>
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

}
