/*
 * Stand-in for the host platform's payment service: the provider and payment services the plug-in
 * calls, with in-memory stores. Only the members that the plug-in and the example call.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.Framework.Business;
using GALREVAN.OrderService.Entities;

namespace GALREVAN.PaymentService.Business
{
    public interface IPaymentProviderService
    {
        Task<PaymentProviderEntity> FindAsync(Guid id);
    }

    public interface IPaymentService
    {
        Task<PaymentEntity> FindAsync(Guid applicationId, Guid paymentId);
        Task SaveAsync(PaymentEntity payment, RequestUser user);
    }

    public class InMemoryPaymentProviderService : IPaymentProviderService
    {
        private readonly Dictionary<Guid, PaymentProviderEntity> _providers = new Dictionary<Guid, PaymentProviderEntity>();

        public void Add(PaymentProviderEntity provider)
        {
            _providers[provider.Id] = provider;
        }

        public Task<PaymentProviderEntity> FindAsync(Guid id)
        {
            _providers.TryGetValue(id, out PaymentProviderEntity provider);
            return Task.FromResult(provider);
        }
    }

    public class InMemoryPaymentService : IPaymentService
    {
        private readonly Dictionary<(Guid, Guid), PaymentEntity> _payments = new Dictionary<(Guid, Guid), PaymentEntity>();

        public Task<PaymentEntity> FindAsync(Guid applicationId, Guid paymentId)
        {
            _payments.TryGetValue((applicationId, paymentId), out PaymentEntity payment);
            return Task.FromResult(payment);
        }

        public Task SaveAsync(PaymentEntity payment, RequestUser user)
        {
            _payments[(payment.ApplicationId, payment.PaymentId)] = payment;
            return Task.CompletedTask;
        }
    }
}
