/*
 * Builds the gateway settings object that the provider creates for each payment. One factory
 * copies the provider record's identifier and fills the terminal, key and URL properties with
 * fixed literal values.
 */
using GALREVAN.OrderService.Entities;
using System;

namespace GALREVAN.PaymentProviderService.VnPay
{
    public class OnePayConfiguration
    {
        public const string TerminalIdParameter = "TerminalId";
        public const string SecretKeyParameter = "SecretKey";
        public const string PaymentUrlParameter = "PaymentUrl";
        public const string ReturnUrlParameter = "ReturnUrl";
        /// <summary>
        /// Setters are protected, so outside this class and its subclasses these values come only
        /// from CreateInstance.
        /// </summary>
        public Guid PaymentMethodId { get; protected set; }
        public string TerminalId { get; protected set; }
        public string SecretKey { get; protected set; }
        public string PaymentUrl { get; protected set; }
        public string ReturnUrl { get; protected set; }

        /// <summary>
        /// Only provider.Id is read from the record, and a null provider throws when it is read.
        /// The other four properties get the same literals whatever provider is passed.
        /// </summary>
        public static OnePayConfiguration CreateInstance(PaymentProviderEntity provider)
        {
            return new OnePayConfiguration()
            {
                PaymentMethodId = provider.Id,
                TerminalId = "YOUR_TERMINAL_ID",
                SecretKey = "YOUR_SECRET_KEY",
                PaymentUrl = "https://sandbox.vnpayment.vn/paymentv2/vpcpay.html",
                ReturnUrl = "http://dev.shop.example/?orderId=123&",
            };
        }
    }
}
