/*
 * Stand-in for the host platform's order service: its enums, entities and interfaces, the payment
 * plug-in contracts, and an in-memory order store. Only the members that the plug-in and the
 * example call.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.Framework.Business;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Entities;
using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.OrderService.Entities.Interfaces;

namespace GALREVAN.OrderService.Entities.Enums
{
    public enum TransactionTypeEnum
    {
        Authorization,
        Capture
    }

    public enum PaymentStatusEnum
    {
        Pending,
        VoucherPayProcessing,
        VoucherPayProcessTimeout
    }

    // Declared in this order: the plug-in compares order statuses with <.
    public enum OrderStatusEnum
    {
        None,
        Confirmed,
        Paid
    }
}

namespace GALREVAN.OrderService.Entities.Interfaces
{
    public interface IOrderGroup
    {
        ICollection<IOrderForm> OrderForms { get; }
    }

    public interface IOrderForm
    {
        ICollection<IPayment> Payments { get; }
    }

    public interface IPayment
    {
        Guid ApplicationId { get; }
        OrderId OrderId { get; }
        Guid PaymentId { get; }
        Guid PaymentMethodId { get; }
        TransactionTypeEnum TransactionTypeObj { get; }
        decimal Amount { get; }
    }
}

namespace GALREVAN.OrderService.Entities
{
    public class PaymentProviderEntity
    {
        public Guid Id { get; set; }
    }

    public class PaymentEntity : IPayment
    {
        public Guid ApplicationId { get; set; }
        public OrderId OrderId { get; set; }
        public Guid PaymentId { get; set; }
        public Guid PaymentMethodId { get; set; }
        public TransactionTypeEnum TransactionTypeObj { get; set; }
        public decimal Amount { get; set; }
        public PaymentStatusEnum StatusEnumObj { get; set; }
        public bool? IsSync { get; set; }
        public string PaymentDescriptionStatus { get; set; }
        public string SubmittedUserId { get; set; }
    }

    public class OrderEntity : IOrderGroup
    {
        public OrderId Id { get; set; }
        public OrderStatusEnum StatusEnumObj { get; set; }
        public ICollection<IOrderForm> OrderForms { get; } = new List<IOrderForm>();
    }

    public class OrderFormEntity : IOrderForm
    {
        public ICollection<IPayment> Payments { get; } = new List<IPayment>();
    }
}

namespace GALREVAN.OrderService.Business
{
    public readonly record struct OrderId(Guid Value);

    public interface IOrderService
    {
        Task<OrderEntity> FindAsync(Guid applicationId, OrderId orderId);
        Task SaveAsync(Guid applicationId, OrderEntity order, RequestUser user);
    }

    public class InMemoryOrderService : IOrderService
    {
        private readonly Dictionary<(Guid, OrderId), OrderEntity> _orders = new Dictionary<(Guid, OrderId), OrderEntity>();

        public Task<OrderEntity> FindAsync(Guid applicationId, OrderId orderId)
        {
            _orders.TryGetValue((applicationId, orderId), out OrderEntity order);
            return Task.FromResult(order);
        }

        public Task SaveAsync(Guid applicationId, OrderEntity order, RequestUser user)
        {
            _orders[(applicationId, order.Id)] = order;
            return Task.CompletedTask;
        }
    }
}

namespace GALREVAN.OrderService.Business.Payment
{
    public class PaymentProcessingResult
    {
        public bool IsSuccessful { get; private set; }
        public string Message { get; private set; }
        public string RedirectUrl { get; private set; }

        public static PaymentProcessingResult CreateUnsuccessfulResult(string message)
        {
            return new PaymentProcessingResult { IsSuccessful = false, Message = message };
        }

        public static PaymentProcessingResult CreateSuccessfulResult(string message, string redirectUrl = null)
        {
            return new PaymentProcessingResult { IsSuccessful = true, Message = message, RedirectUrl = redirectUrl };
        }
    }

    public interface IPaymentPlugin
    {
        Task<PaymentProcessingResult> ProcessPayment(IOrderGroup orderGroup, IPayment payment);
    }

    public interface IPaymentGateway
    {
        Task UpdatePaymentStatusIfTimeout(IPayment payment);
        void RemoveUpdatePaymentStatusIfTimeoutJob(string jobId);
    }
}
