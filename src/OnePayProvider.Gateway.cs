/*
 * The gateway side of OnePayProvider. Checkout builds the signed address of the gateway's payment
 * page; capture checks the signed answer that the gateway sends back to the return URL. Both sign
 * with the settings that ProcessPayment has just loaded into _paymentMethodConfiguration.
 */
using GALREVAN.OrderService.Business.Payment;
using GALREVAN.OrderService.Entities.Interfaces;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace GALREVAN.PaymentProviderService.VnPay
{
    public partial class OnePayProvider
    {
        /// <summary>
        /// Appended after signing and dropped again before capture re-signs, so it never covers
        /// itself.
        /// </summary>
        private const string SecureHashParameter = "vnp_SecureHash";
        private const string SecureHashTypeParameter = "vnp_SecureHashType";

        /// <summary>
        /// Builds the redirect to the gateway's payment page; nothing is sent from here, the
        /// buyer's browser follows RedirectUrl.
        /// </summary>
        private PaymentProcessingResult ProcessPaymentCheckout(IOrderGroup orderGroup, IPayment payment)
        {
            // Ordinal sorting puts the names in the same order on both sides, checkout and
            // capture. The amount goes in hundredths and is truncated: 150000 becomes 15000000,
            // and 1234.567 becomes 123456.
            var parameters = new SortedDictionary<string, string>(StringComparer.Ordinal)
            {
                ["vnp_Version"] = "2.1.0",
                ["vnp_Command"] = "pay",
                ["vnp_TmnCode"] = _paymentMethodConfiguration.TerminalId,
                ["vnp_Amount"] = decimal.ToInt64(payment.Amount * 100).ToString(CultureInfo.InvariantCulture),
                ["vnp_CurrCode"] = "VND",
                ["vnp_TxnRef"] = payment.PaymentId.ToString(),
                ["vnp_OrderInfo"] = "Thanh toan don hang " + payment.OrderId.Value,
                ["vnp_OrderType"] = "other",
                ["vnp_Locale"] = "vn",
                ["vnp_ReturnUrl"] = _paymentMethodConfiguration.ReturnUrl,
                ["vnp_IpAddr"] = _contextAccessor.HttpContext.Connection.RemoteIpAddress.ToString(),
                // The gateway reads its dates at GMT+7.
                ["vnp_CreateDate"] = DateTime.UtcNow.AddHours(7).ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture),
            };
            // The hash is taken over this encoded text, so the URL carries exactly what was
            // signed.
            string query = BuildQuery(parameters);
            string url = _paymentMethodConfiguration.PaymentUrl + "?" + query + "&" + SecureHashParameter + "=" + ComputeSecureHash(query);
            return PaymentProcessingResult.CreateSuccessfulResult("RedirectToPaymentGateway", url);
        }

        /// <summary>
        /// Checks run in a set order: hash, then TxnRef, then response code; the first failure
        /// decides the message.
        /// </summary>
        private PaymentProcessingResult ProcessPaymentCapture(IOrderGroup orderGroup, IPayment payment)
        {
            // Request.Query holds the values already URL-decoded.
            var query = _contextAccessor.HttpContext.Request.Query;
            var parameters = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (var pair in query)
            {
                // Only vnp_ parameters are signed, and neither hash parameter is part of the
                // signed text.
                if (pair.Key.StartsWith("vnp_", StringComparison.Ordinal)
                    && pair.Key != SecureHashParameter && pair.Key != SecureHashTypeParameter)
                {
                    parameters[pair.Key] = pair.Value.ToString();
                }
            }

            // BuildQuery re-encodes the decoded values, so "Thanh+toan" comes back as "Thanh+toan"
            // and matches what the gateway signed. Case is ignored, so an upper-case hex hash also
            // passes.
            if (!string.Equals(ComputeSecureHash(BuildQuery(parameters)), query[SecureHashParameter].ToString(), StringComparison.OrdinalIgnoreCase))
            {
                return PaymentProcessingResult.CreateUnsuccessfulResult("InvalidSecureHash");
            }
            // Runs only after the hash matched, so a TxnRef changed in transit shows as
            // InvalidSecureHash instead.
            if (query["vnp_TxnRef"].ToString() != payment.PaymentId.ToString())
            {
                return PaymentProcessingResult.CreateUnsuccessfulResult("PaymentNotMatchTxnRef");
            }
            // Only "00" counts as success; any other code, or none, declines.
            if (query["vnp_ResponseCode"].ToString() != "00")
            {
                return PaymentProcessingResult.CreateUnsuccessfulResult("PaymentGatewayDeclined");
            }
            return PaymentProcessingResult.CreateSuccessfulResult("PaymentCaptured");
        }

        /// <summary>
        /// Joins the parameters, already sorted by name, as name=value with the value URL-encoded.
        /// </summary>
        private static string BuildQuery(SortedDictionary<string, string> parameters)
        {
            // HttpUtility.UrlEncode turns spaces into '+'; no parameters give an empty string.
            return string.Join("&", parameters.Select(p => p.Key + "=" + HttpUtility.UrlEncode(p.Value)));
        }

        /// <summary>
        /// HMAC-SHA512 of the query, keyed with the secret key, as lower-case hex.
        /// </summary>
        private string ComputeSecureHash(string query)
        {
            byte[] key = Encoding.UTF8.GetBytes(_paymentMethodConfiguration.SecretKey);
            // 64 bytes of HMAC give 128 hex characters, the length the checkout test expects.
            return Convert.ToHexStringLower(HMACSHA512.HashData(key, Encoding.UTF8.GetBytes(query)));
        }
    }
}
