/*
 * Builds the payment settings for one provider entity. The static factory copies the provider's Id
 * into PaymentMethodId and fills the other four settings with fixed literal values, not with
 * anything read from the provider. The protected setters leave construction to that factory or to
 * derived types.
 */
using System;
using System.ComponentModel.DataAnnotations;

using GALREVAN.Framework.ApiUtils;

using GALREVAN.OrderService.Entities;
using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.PaymentService.Business;


namespace GALREVAN.PaymentProviderService.VnPay
{
    public class OnePayConfiguration
    {
        /// <summary>
        /// Key names for the four provider settings, paired by name with the properties below.
        /// </summary>
        public const string TerminalIdParameter = "TerminalId";
        public const string SecretKeyParameter = "SecretKey";
        public const string PaymentUrlParameter = "PaymentUrl";
        public const string ReturnUrlParameter = "ReturnUrl";

        public Guid PaymentMethodId { get; protected set; }
        public string TerminalId { get; protected set; }
        public string SecretKey { get; protected set; }
        public string PaymentUrl { get; protected set; }
        public string ReturnUrl { get; protected set; }

        /// <summary>
        /// Dereferences provider for its Id, so a null argument throws NullReferenceException.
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
