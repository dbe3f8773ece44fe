/*
 * Carries one recharge choice through an event as fixed values: type, option index, amount,
 * payment method, title and duration. Every setter is private, so only the constructor sets them.
 * Amount is a decimal, which keeps money values exact in their decimal digits.
 */
using System;

namespace CallaRio
{
    public class RechargeEventArgs : EventArgs
    {
        public int RechargeType { get; private set; }
        public int OptionIndex { get; private set; }
        public decimal Amount { get; private set; }
        public int PaymentMethod { get; private set; }
        public string Title { get; private set; }
        public string Duration { get; private set; }

        public RechargeEventArgs(int rechargeType, int optionIndex, decimal amount, int paymentMethod, string title, string duration)
        {
            RechargeType = rechargeType;
            OptionIndex = optionIndex;
            Amount = amount;
            PaymentMethod = paymentMethod;
            Title = title;
            Duration = duration;
        }
    }
}
