using CallaRio.Models;
using Xunit;

namespace CallaRio.Tests
{
    public class RechargeCardItemTests
    {
        [Theory]
        [InlineData(1, 1, null, 90, 30)]        // 季卡按3个月 / a quarterly card counts 3 months
        [InlineData(3, 3, null, 120, 10)]       // 专享年卡按12个月 / an exclusive yearly card counts 12 months
        [InlineData(2, 0, "12小时", 24, 2)]     // 点卡按小时 / a point card counts its hours
        [InlineData(2, 0, "0", 24, 24)]         // 零小时保留原价 / zero hours keep the price
        [InlineData(1, 7, null, 50, 50)]        // 未知档位保留原价 / an unknown tier keeps the price
        public void AveragePriceFollowsTheCardTier(int type, int index, string duration, decimal price, decimal average)
        {
            var card = new RechargeCardItem { Type = type, Index = index, Duration = duration, Price = price };

            Assert.Equal(average, card.AveragePrice);
        }
    }
}
