/*
 * Handles one payment gateway's payment requests and cleans up payments that have timed out.
 * ProcessPayment checks the request, finds the order form that holds the payment, stores that
 * payment method's configuration in an instance field, and then hands off to the capture path or
 * the checkout path. UpdatePaymentStatusIfTimeout cancels a stale pending payment and, if the
 * order is not yet confirmed, cancels the order too. A separate method removes the Hangfire
 * recurring job that drives that timeout check.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

using Microsoft.AspNetCore.Http;

using GALREVAN.Framework.ApiUtils;
using GALREVAN.Framework.Constants;

using GALREVAN.OrderService.Entities;
using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.OrderService.Entities.Interfaces;

using GALREVAN.OrderService.Business;
using GALREVAN.PaymentService.Business;
using GALREVAN.Identity.Common;
using Hangfire;
using GALREVAN.OrderService.Business.Payment;

namespace GALREVAN.PaymentProviderService.VnPay
{
    public partial class OnePayProvider : IPaymentPlugin, IPaymentGateway
    {
        private readonly IHttpContextAccessor _contextAccessor;
        private readonly IPaymentProviderService _paymentProviderService;
        private readonly IOrderService _orderService;
        private readonly IPaymentService _paymentService;
        /// <summary>
        /// Replaced on every ProcessPayment call before it hands off, so it holds the configuration
        /// for the most recent payment processed by this instance.
        /// </summary>
        private OnePayConfiguration _paymentMethodConfiguration;

        public OnePayProvider(IHttpContextAccessor contextAccessor, 
                              IOrderService orderService, 
                              IPaymentProviderService paymentProviderService, 
                              IPaymentService paymentService)
        {
            _contextAccessor = contextAccessor;
            _orderService = orderService;
            _paymentProviderService = paymentProviderService;
            _paymentService = paymentService;
        }

        /// <summary>
        /// The checks run in order and return at the first failure with a code string, so a missing
        /// HttpContext is reported even when payment is also null.
        /// </summary>
        public virtual async Task<PaymentProcessingResult> ProcessPayment(IOrderGroup orderGroup, IPayment payment)
        {
            if (_contextAccessor.HttpContext == null)
            {
                return PaymentProcessingResult.CreateUnsuccessfulResult("ProcessPaymentNullHttpContext");
            }

            if (payment == null)
            {
                return PaymentProcessingResult.CreateUnsuccessfulResult("PaymentNotSpecified");
            }

            // The payment must belong to one of the group's order forms; the first form whose
            // Payments contains it is used.
            var form = orderGroup.OrderForms.FirstOrDefault(f => f.Payments.Contains(payment));
            if (form == null)
            {
                return PaymentProcessingResult.CreateUnsuccessfulResult("PaymentNotAssociatedOrderForm");
            }

            _paymentMethodConfiguration = OnePayConfiguration.CreateInstance(await _paymentProviderService.FindAsync(payment.PaymentMethodId));

            // Only Capture transactions take the capture path; every other transaction type goes
            // to checkout.
            if (payment.TransactionTypeObj == TransactionTypeEnum.Capture)
            {
                return ProcessPaymentCapture(orderGroup, payment);
            }

            return ProcessPaymentCheckout(orderGroup, payment);
        }

        /// <summary>
        /// Returns without changes if the order or the payment cannot be found by ApplicationId and
        /// its id.
        /// </summary>
        public virtual async Task UpdatePaymentStatusIfTimeout(IPayment payment)
        {
            var order = await _orderService.FindAsync(payment.ApplicationId, payment.OrderId);
            if(order is null)
            {
                return;
            }
            var pay = await _paymentService.FindAsync(payment.ApplicationId, payment.PaymentId);
            if (pay is null)
            {
                return;
            }
            // Only a Pending payment that is not yet synced is set to Cancelled; any other is
            // kept.
            if (pay.StatusEnumObj != PaymentStatusEnum.Pending || pay.IsSync == true)
            {
                return;
            }
            pay.StatusEnumObj = PaymentStatusEnum.Cancelled;
            pay.PaymentDescriptionStatus = "Giao dịch quá hạn thanh toán, quý khách vui lòng thực hiện lại giao dịch";
            // A SubmittedUserId that is not a Guid falls back to the internal system user. The
            // stored value is overwritten only when it is null or empty, so a value such as "abc"
            // is kept while the save runs as the system user.
            if (!Guid.TryParse(pay.SubmittedUserId, out var userId))
            {
                userId = Constants.UserConstants.InternalSystemUserId;
                if (string.IsNullOrEmpty(pay.SubmittedUserId))
                {
                    pay.SubmittedUserId = userId.ToString();
                }
            }
            var fakeUser = RequestUserUtils.CreateRequestUser(pay.ApplicationId, userId);

            await _paymentService.SaveAsync(pay, fakeUser);

            // Depends on the enum's numeric order: only statuses below Confirmed are cancelled,
            // and confirmed or later orders stay unchanged.
            if (order.StatusEnumObj < OrderStatusEnum.Confirmed)
            {
                order.StatusEnumObj = OrderStatusEnum.Cancelled;
                await _orderService.SaveAsync(payment.ApplicationId, order, fakeUser);
            }

        }

        /// <summary>
        /// Builds a new manager on each call; RemoveIfExists does nothing when no job has that id.
        /// </summary>
        public void RemoveUpdatePaymentStatusIfTimeoutJob(string jobId)
        {
            var manager = new RecurringJobManager();
            manager.RemoveIfExists(jobId);
        }
    }
}
