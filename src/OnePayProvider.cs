/*
 * Handles payments for one gateway. ProcessPayment checks the request context, the payment and its
 * order form, then loads the provider record into the shared _paymentMethodConfiguration field. It
 * then hands the payment to capture or checkout handling. UpdatePaymentStatusIfTimeout marks a
 * payment that is still processing and unsynced as timed out, and resets an order that has not
 * reached Paid back to None. Both are saved as the submitting user or an internal system user.
 * RemoveUpdatePaymentStatusIfTimeoutJob deletes a recurring Hangfire job by its id.
 */
using Hangfire;
using Microsoft.AspNetCore.Http;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Constants;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Business.Payment;
using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.OrderService.Entities.Interfaces;
using GALREVAN.PaymentService.Business;
using GALREVAN.Identity.Common;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.PaymentProviderService.VnPay
{
    public partial class OnePayProvider : IPaymentPlugin, IPaymentGateway
    {
        private readonly IHttpContextAccessor _contextAccessor;
        private readonly IPaymentProviderService _paymentProviderService;
        private readonly IOrderService _orderService;
        private readonly IPaymentService _paymentService;
        /// <summary>
        /// Replaced on every ProcessPayment call before it branches, so it holds the settings for
        /// the most recent payment this instance processed.
        /// </summary>
        OnePayConfiguration _paymentMethodConfiguration;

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
            // Rejects a payment that none of this order group's forms lists among its payments.
            if (orderGroup.OrderForms.FirstOrDefault(f => f.Payments.Contains(payment)) == null)
            {
                return PaymentProcessingResult.CreateUnsuccessfulResult("PaymentNotAssociatedOrderForm");
            }

             this._paymentMethodConfiguration = OnePayConfiguration.CreateInstance(await _paymentProviderService.FindAsync(payment.PaymentMethodId));

            // Only Capture transactions take the capture path; every other transaction type goes
            // to checkout.
            if (payment.TransactionTypeObj == TransactionTypeEnum.Capture) return ProcessPaymentCapture(orderGroup, payment);

            return ProcessPaymentCheckout(orderGroup, payment);
        }

        public virtual async Task UpdatePaymentStatusIfTimeout(IPayment payment)
        {
            var order = await _orderService.FindAsync(payment.ApplicationId, payment.OrderId);
            if (order == null)
            {
                return;
            }

            var paymentSave = await this._paymentService.FindAsync(payment.ApplicationId, payment.PaymentId);
            // Leaves the payment unchanged unless it is still VoucherPayProcessing and not yet
            // synced. A payment already marked as timed out fails this check, so running the
            // method again changes nothing.
            if (paymentSave == null || paymentSave.StatusEnumObj != PaymentStatusEnum.VoucherPayProcessing || paymentSave.IsSync == true)
            {
                return;
            }

            paymentSave.StatusEnumObj = PaymentStatusEnum.VoucherPayProcessTimeout;
            paymentSave.PaymentDescriptionStatus = "Giao dịch quá hạn thanh toán, quý khách vui lòng thực hiện lại giao dịch";
            // Uses the submitting user when its id parses as a Guid. Otherwise it falls back to
            // the internal system user and records that user as submitter only when no id was
            // stored, so a stored value that is not a Guid is kept.
            if (!Guid.TryParse(paymentSave.SubmittedUserId, out Guid userId))
            {
                userId = Constants.UserConstants.InternalSystemUserId;
                if (string.IsNullOrEmpty(paymentSave.SubmittedUserId))
                {
                    paymentSave.SubmittedUserId = userId.ToString();
                }
            }
            RequestUser fakeUser = RequestUserUtils.CreateRequestUser(paymentSave.ApplicationId, userId);
            await this._paymentService.SaveAsync(paymentSave, fakeUser);
            
            // Uses the enum ordering: any status below Paid is reset to None, while Paid and later
            // statuses stay as they are.
            if (order.StatusEnumObj < OrderStatusEnum.Paid)
            {
                order.StatusEnumObj = OrderStatusEnum.None;
                await _orderService.SaveAsync(payment.ApplicationId, order, fakeUser);
            }
        }

        public void RemoveUpdatePaymentStatusIfTimeoutJob(string jobId)
        {
            // The parameterless constructor uses Hangfire's global JobStorage, which must already
            // be configured. RemoveIfExists does nothing when no job has this id.
            var recurringJobManager = new RecurringJobManager();
            recurringJobManager.RemoveIfExists(jobId);
        }
    }
}
