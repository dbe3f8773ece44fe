/*
 * Builds three fixed card lists, each holding four titled items. Type marks the list (1 monthly, 2
 * point, 3 exclusive), and Index is the item's position, from 0 to 3.
 */
using System.Collections.ObjectModel;
using CallaRio.Models;

namespace CallaRio
{
    /// <summary>
    /// 充值卡集合，价格由 8003 回复填入 / recharge cards; prices come from reply 8003
    /// </summary>
    public class RechargeCardCollection : ObservableCollection<RechargeCardItem>
    {
        private static RechargeCardCollection Create(int type, params string[] titles)
        {
            var cards = new RechargeCardCollection();
            for (int i = 0; i < titles.Length; i++)
            {
                // Index follows the order of the titles passed in, so reordering the arguments
                // changes each card's Index.
                cards.Add(new RechargeCardItem { Type = type, Index = i, Title = titles[i] });
            }
            return cards;
        }

        public static RechargeCardCollection CreateMonthlyCards()
        {
            return Create(1, "月卡", "季卡", "半年卡", "年卡");
        }

        public static RechargeCardCollection CreatePointCards()
        {
            return Create(2, "100点卡", "300点卡", "500点卡", "1000点卡");
        }

        public static RechargeCardCollection CreateExclusiveCards()
        {
            return Create(3, "专享月卡", "专享季卡", "专享半年卡", "专享年卡");
        }
    }
}
