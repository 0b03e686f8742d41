/*
 * Runs the real OnePayProvider against the in-memory host services and checks its answers and side
 * effects. A Host builds, by default, a confirmed order holding one payment in one form, saves
 * both and gives the provider a request context with a loopback address. The tests cover the
 * guards, the signed checkout address, capture against gateway answers with hashes computed ahead,
 * the timeout job's effect on payment and order, and removal of a recurring job from Hangfire's
 * in-memory storage. Each test builds fresh Hosts, so only Hangfire's global storage is shared
 * between tests.
 */
using Hangfire;
using Hangfire.InMemory;
using Hangfire.Storage;
using Microsoft.AspNetCore.Http;
using GALREVAN.Framework.Constants;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Business.Payment;
using GALREVAN.OrderService.Entities;
using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.PaymentService.Business;
using System;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace GALREVAN.PaymentProviderService.VnPay.Tests
{
    public class OnePayProviderTests
    {
        /// <summary>
        /// Shared by every Host and by the capture rows: their hashes cover this TxnRef, so
        /// changing it breaks the matching rows.
        /// </summary>
        private const string PaymentId = "6f1c2a4e-0000-4000-8000-000000000004";

        // Joins the real OnePayProvider to the stand-in host's services as the example does.
        private sealed class Host
        {
            public readonly InMemoryOrderService Orders = new InMemoryOrderService();
            public readonly InMemoryPaymentService Payments = new InMemoryPaymentService();
            public readonly HttpContextAccessor ContextAccessor = new HttpContextAccessor { HttpContext = new DefaultHttpContext() };
            public readonly PaymentEntity Payment;
            public readonly OrderEntity Order;
            public readonly OnePayProvider Provider;

            /// <summary>
            /// Defaults give the usual case, a confirmed order and an unsynced payment; the tests
            /// vary these to reach the timeout check's other branches.
            /// </summary>
            public Host(OrderStatusEnum orderStatus = OrderStatusEnum.Confirmed, bool? isSync = false)
            {
                var providerRecord = new PaymentProviderEntity { Id = Guid.NewGuid() };
                var providers = new InMemoryPaymentProviderService();
                providers.Add(providerRecord);
                Payment = new PaymentEntity
                {
                    ApplicationId = Guid.NewGuid(),
                    OrderId = new OrderId(Guid.NewGuid()),
                    PaymentId = new Guid(PaymentId),
                    PaymentMethodId = providerRecord.Id,
                    Amount = 150000m,
                    StatusEnumObj = PaymentStatusEnum.VoucherPayProcessing,
                    IsSync = isSync,
                    SubmittedUserId = string.Empty,
                };
                var form = new OrderFormEntity();
                form.Payments.Add(Payment);
                Order = new OrderEntity { Id = Payment.OrderId, StatusEnumObj = orderStatus };
                Order.OrderForms.Add(form);
                // Wait is used because a constructor cannot await; the stub stores finish at once.
                Orders.SaveAsync(Payment.ApplicationId, Order, null).Wait();
                Payments.SaveAsync(Payment, null).Wait();
                ContextAccessor.HttpContext.Connection.RemoteIpAddress = IPAddress.Loopback;
                Provider = new OnePayProvider(ContextAccessor, Orders, providers, Payments);
            }
        }

        [Fact]
        public async Task ProcessPayment_RefusesWithoutContextPaymentOrForm()
        {
            // Each guard returns its own message: no HttpContext, no payment, and a payment found
            // in no form of the order.
            var host = new Host();
            host.ContextAccessor.HttpContext = null;
            Assert.Equal("ProcessPaymentNullHttpContext", (await host.Provider.ProcessPayment(host.Order, host.Payment)).Message);

            host = new Host();
            Assert.Equal("PaymentNotSpecified", (await host.Provider.ProcessPayment(host.Order, null)).Message);

            var result = await host.Provider.ProcessPayment(host.Order, new PaymentEntity { PaymentId = Guid.NewGuid() });
            Assert.False(result.IsSuccessful);
            Assert.Equal("PaymentNotAssociatedOrderForm", result.Message);
        }

        [Fact]
        public async Task ProcessPayment_Checkout_RedirectsToSignedGatewayAddress()
        {
            var host = new Host();
            IPaymentPlugin plugin = host.Provider;

            var result = await plugin.ProcessPayment(host.Order, host.Payment);

            Assert.True(result.IsSuccessful);
            // The address and terminal id come from the configuration loaded for this provider, so
            // these asserts follow those settings.
            Assert.StartsWith("https://sandbox.vnpayment.vn/paymentv2/vpcpay.html?", result.RedirectUrl);
            Assert.Contains("vnp_TmnCode=YOUR_TERMINAL_ID&", result.RedirectUrl);
            // 150000 × 100 = 15000000; the trailing '&' proves the value ends there, as later
            // names follow in sorted order.
            Assert.Contains("vnp_Amount=15000000&", result.RedirectUrl);
            Assert.Contains("vnp_TxnRef=" + PaymentId + "&", result.RedirectUrl);
            // The hash is last and 128 lower-case hex characters long.
            Assert.Matches("&vnp_SecureHash=[0-9a-f]{128}$", result.RedirectUrl);
        }

        // Each hash is an HMAC-SHA512 of the query before vnp_SecureHash, keyed with YOUR_SECRET_KEY,
        // computed with openssl dgst -sha512 -hmac.
        [Theory]
        [InlineData("00", PaymentId, "15000000", "845a3560cdc6c5178eb4a62e3336b32fb9e67aba237c913c4eeed6a690c445f959c0adc29d2c2deaa670f6a3d5f2cc2b3cd536e49f505f07428fa9941261845f", "PaymentCaptured")]
        [InlineData("00", PaymentId, "25000000", "845a3560cdc6c5178eb4a62e3336b32fb9e67aba237c913c4eeed6a690c445f959c0adc29d2c2deaa670f6a3d5f2cc2b3cd536e49f505f07428fa9941261845f", "InvalidSecureHash")]
        [InlineData("00", "6f1c2a4e-0000-4000-8000-000000000005", "15000000", "be690b1beea5c1963441fe86bf65aa51fd3fc88c74ad2a592b8d1754dec17ac976c7696fba60a05bf317a4dfce488d8df56c5fc062a7605d94a2fafb0903dfcb", "PaymentNotMatchTxnRef")]
        [InlineData("24", PaymentId, "15000000", "a37430d0799f1f4f9b3095dcf8512fb8c76b4c0933d8a9aeb81e89af69afe0c62e7c70a4ff6ce6ca9e62c56d9a67e208dac542ec59b8762881b221076fe721db", "PaymentGatewayDeclined")]
        public async Task ProcessPayment_Capture_ChecksTheGatewayAnswer(string responseCode, string txnRef, string amount, string hash, string message)
        {
            // Rows: the first is a valid answer; the second raises the amount but keeps the first
            // row's hash; the third signs a different TxnRef correctly; the fourth signs response
            // code 24.
            var host = new Host();
            host.Payment.TransactionTypeObj = TransactionTypeEnum.Capture;
            // Names are already in ordinal order and vnp_SecureHash is left out of the signing;
            // "Thanh+toan" decodes to a space and is re-encoded to '+', so the rebuilt text equals
            // the one hashed.
            host.ContextAccessor.HttpContext.Request.QueryString = new QueryString("?vnp_Amount=" + amount + "&vnp_OrderInfo=Thanh+toan&vnp_ResponseCode="
                + responseCode + "&vnp_TmnCode=YOUR_TERMINAL_ID&vnp_TxnRef=" + txnRef + "&vnp_SecureHash=" + hash);

            var result = await host.Provider.ProcessPayment(host.Order, host.Payment);

            // Only the PaymentCaptured row succeeds.
            Assert.Equal(message == "PaymentCaptured", result.IsSuccessful);
            Assert.Equal(message, result.Message);
        }

        [Fact]
        public async Task UpdatePaymentStatusIfTimeout_TimesOutPaymentAndResetsOrder()
        {
            var host = new Host();
            IPaymentGateway gateway = host.Provider;

            // Called directly, not through Hangfire.
            await gateway.UpdatePaymentStatusIfTimeout(host.Payment);

            var payment = await host.Payments.FindAsync(host.Payment.ApplicationId, host.Payment.PaymentId);
            Assert.Equal(PaymentStatusEnum.VoucherPayProcessTimeout, payment.StatusEnumObj);
            Assert.Equal("Giao dịch quá hạn thanh toán, quý khách vui lòng thực hiện lại giao dịch", payment.PaymentDescriptionStatus);
            // The submitter becomes the internal system user, as text.
            Assert.Equal(Constants.UserConstants.InternalSystemUserId.ToString(), payment.SubmittedUserId);
            // The Confirmed order falls back to None.
            Assert.Equal(OrderStatusEnum.None, (await host.Orders.FindAsync(payment.ApplicationId, payment.OrderId)).StatusEnumObj);
        }

        [Fact]
        public async Task UpdatePaymentStatusIfTimeout_LeavesSyncedPaymentAndPaidOrder()
        {
            var synced = new Host(isSync: true);
            await synced.Provider.UpdatePaymentStatusIfTimeout(synced.Payment);
            // An IsSync payment and its order are left untouched; these read the Host's own
            // objects, which the stub stores hold by reference, so any save would show here too.
            Assert.Equal(PaymentStatusEnum.VoucherPayProcessing, synced.Payment.StatusEnumObj);
            Assert.Equal(OrderStatusEnum.Confirmed, synced.Order.StatusEnumObj);

            var paid = new Host(OrderStatusEnum.Paid);
            await paid.Provider.UpdatePaymentStatusIfTimeout(paid.Payment);
            // A paid order still lets the payment time out but keeps its Paid status.
            Assert.Equal(PaymentStatusEnum.VoucherPayProcessTimeout, paid.Payment.StatusEnumObj);
            Assert.Equal(OrderStatusEnum.Paid, paid.Order.StatusEnumObj);
        }

        [Fact]
        public void RemoveUpdatePaymentStatusIfTimeoutJob_RemovesTheRecurringJob()
        {
            // Sets JobStorage.Current, which RecurringJob and GetConnection use.
            GlobalConfiguration.Configuration.UseInMemoryStorage();
            var host = new Host();
            RecurringJob.AddOrUpdate<IPaymentGateway>("timeout-job", g => g.UpdatePaymentStatusIfTimeout(host.Payment), Cron.Minutely());
            using (var connection = JobStorage.Current.GetConnection())
            {
                Assert.Single(connection.GetRecurringJobs());

                host.Provider.RemoveUpdatePaymentStatusIfTimeoutJob("timeout-job");

                // The same open connection sees the removal.
                Assert.Empty(connection.GetRecurringJobs());
            }
        }
    }
}
