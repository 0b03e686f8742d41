/*
 * Plays the host: fills the host's in-memory services with one order and its payment, then calls
 * OnePayProvider for checkout, for capture when a gateway return query is given, and for the
 * timeout job. Usage: dotnet run --project example -- [amount] [gateway-return-query]
 */
using Hangfire;
using Hangfire.InMemory;
using Hangfire.Storage;
using Microsoft.AspNetCore.Http;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Business.Payment;
using GALREVAN.OrderService.Entities;
using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.PaymentProviderService.VnPay;
using GALREVAN.PaymentService.Business;
using System;
using System.Globalization;
using System.Net;
using System.Threading.Tasks;

namespace GALREVAN.Example
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            // Sets JobStorage.Current, which RecurringJob.AddOrUpdate and the job count at the end
            // both use; without storage set, Hangfire throws when they run.
            GlobalConfiguration.Configuration.UseInMemoryStorage();

            // Fixed ids keep each run alike; as the payment id is sent as vnp_TxnRef, a return
            // query signed for one run passes the TxnRef check on the next.
            var applicationId = new Guid("6f1c2a4e-0000-4000-8000-000000000001");
            var provider = new PaymentProviderEntity { Id = new Guid("6f1c2a4e-0000-4000-8000-000000000002") };
            var providers = new InMemoryPaymentProviderService();
            providers.Add(provider);

            // Authorization makes the first call a checkout. The amount is parsed with the
            // invariant culture; the default 100000 is sent as vnp_Amount 10000000.
            var payment = new PaymentEntity
            {
                ApplicationId = applicationId,
                OrderId = new OrderId(new Guid("6f1c2a4e-0000-4000-8000-000000000003")),
                PaymentId = new Guid("6f1c2a4e-0000-4000-8000-000000000004"),
                PaymentMethodId = provider.Id,
                TransactionTypeObj = TransactionTypeEnum.Authorization,
                Amount = args.Length > 0 ? decimal.Parse(args[0], CultureInfo.InvariantCulture) : 100000m,
                StatusEnumObj = PaymentStatusEnum.VoucherPayProcessing,
                IsSync = false,
                SubmittedUserId = string.Empty,
            };
            // The payment must sit inside a form of the order: one left out of every form gets
            // PaymentNotAssociatedOrderForm, as the tests show.
            var form = new OrderFormEntity();
            form.Payments.Add(payment);
            var order = new OrderEntity { Id = payment.OrderId, StatusEnumObj = OrderStatusEnum.Confirmed };
            order.OrderForms.Add(form);

            var orders = new InMemoryOrderService();
            var payments = new InMemoryPaymentService();
            // Stored so the timeout check can load and save them; the stores keep these same
            // objects.
            await orders.SaveAsync(applicationId, order, null);
            await payments.SaveAsync(payment, null);

            // ProcessPayment refuses to work without an HttpContext, and checkout sends the remote
            // address as vnp_IpAddr, so loopback is set here.
            var contextAccessor = new HttpContextAccessor { HttpContext = new DefaultHttpContext() };
            contextAccessor.HttpContext.Connection.RemoteIpAddress = IPAddress.Loopback;
            var onePay = new OnePayProvider(contextAccessor, orders, providers, payments);
            IPaymentPlugin plugin = onePay;
            IPaymentGateway gateway = onePay;

            Print("Checkout", await plugin.ProcessPayment(order, payment));

            if (args.Length > 1)
            {
                // The gateway sends the buyer back to the return URL with its answer in the query.
                contextAccessor.HttpContext.Request.QueryString = new QueryString("?" + args[1]);
                // With Capture the same call checks the query set just above instead of building a
                // new address; pass the query without its leading '?'.
                payment.TransactionTypeObj = TransactionTypeEnum.Capture;
                Print("Capture", await plugin.ProcessPayment(order, payment));
            }

            // Keyed by payment id so each payment gets its own job; the same id is used to remove
            // it below.
            string jobId = "UpdatePaymentStatusIfTimeout-" + payment.PaymentId;
            // Nothing here starts a Hangfire server, so the job is only recorded and the next line
            // runs the check at once.
            RecurringJob.AddOrUpdate<IPaymentGateway>(jobId, g => g.UpdatePaymentStatusIfTimeout(payment), Cron.Minutely());
            await gateway.UpdatePaymentStatusIfTimeout(payment);
            var savedPayment = await payments.FindAsync(applicationId, payment.PaymentId);
            var savedOrder = await orders.FindAsync(applicationId, payment.OrderId);
            Console.WriteLine($"Payment: {savedPayment.StatusEnumObj}, \"{savedPayment.PaymentDescriptionStatus}\", submitted by {savedPayment.SubmittedUserId}");
            Console.WriteLine($"Order: {savedOrder.StatusEnumObj}");

            // Removing by the same id should leave the count below at zero, since no other job was
            // added.
            gateway.RemoveUpdatePaymentStatusIfTimeoutJob(jobId);
            using (var connection = JobStorage.Current.GetConnection())
            {
                Console.WriteLine($"Recurring jobs left: {connection.GetRecurringJobs().Count}");
            }
        }

        private static void Print(string step, PaymentProcessingResult result)
        {
            Console.WriteLine($"{step}: IsSuccessful={result.IsSuccessful}, Message={result.Message}, RedirectUrl={result.RedirectUrl}");
        }
    }
}
