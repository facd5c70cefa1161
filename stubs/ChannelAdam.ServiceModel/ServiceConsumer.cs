// Stand-in for ChannelAdam.ServiceModel (WCF service consumers), which no registry serves. A
// service consumer wraps a WCF client: each call through Operations runs on a client made by the
// factory and, when a retry policy is set, is retried as the policy says; a client left faulted
// is aborted and a new one is made for the next try.
using System;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel;
using System.Threading.Tasks;
using Microsoft.Practices.TransientFaultHandling;

namespace ChannelAdam.ServiceModel
{
    public interface IRetryPolicyFunction
    {
        Task<object> ExecuteAsync(Func<Task<object>> call);
    }

    public interface IServiceConsumer<TServiceInterface> : IDisposable
    {
        TServiceInterface Operations { get; }
        IRetryPolicyFunction RetryPolicy { get; set; }
    }

    public static class ServiceConsumerFactory
    {
        public static IServiceConsumer<TServiceInterface> Create<TServiceInterface>(Func<ICommunicationObject> factoryMethod)
        {
            return new ServiceConsumer<TServiceInterface>(factoryMethod);
        }
    }

    /// <summary>Treats communication failures, timeouts and SOAP faults from the server side as transient.</summary>
    public class SoapFaultWebServiceTransientErrorDetectionStrategy : ITransientErrorDetectionStrategy
    {
        public bool IsTransient(Exception ex)
        {
            if (ex is FaultException fault)
                return fault.Code != null && fault.Code.IsReceiverFault;
            return ex is CommunicationException || ex is TimeoutException;
        }
    }

    public static class RetryPolicyExtensions
    {
        public static IRetryPolicyFunction ForServiceConsumer(this RetryPolicy retryPolicy)
        {
            return new PolicyFunction(retryPolicy);
        }

        private sealed class PolicyFunction : IRetryPolicyFunction
        {
            private readonly RetryPolicy policy;

            public PolicyFunction(RetryPolicy policy)
            {
                this.policy = policy;
            }

            public Task<object> ExecuteAsync(Func<Task<object>> call)
            {
                return policy.ExecuteAsync(call);
            }
        }
    }

    internal sealed class ServiceConsumer<T> : RealProxy, IServiceConsumer<T>
    {
        private readonly Func<ICommunicationObject> factory;
        private ICommunicationObject client;

        public ServiceConsumer(Func<ICommunicationObject> factory) : base(typeof(T))
        {
            this.factory = factory;
            Operations = (T)GetTransparentProxy();
        }

        public T Operations { get; private set; }
        public IRetryPolicyFunction RetryPolicy { get; set; }

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            var method = (MethodInfo)call.MethodBase;
            Func<Task<object>> once = async () =>
            {
                var target = Client();
                try
                {
                    object result = method.Invoke(target, call.Args);
                    if (result is Task task)
                    {
                        await task;
                        var resultProperty = task.GetType().GetProperty("Result");
                        return method.ReturnType.IsGenericType ? resultProperty.GetValue(task) : null;
                    }
                    return result;
                }
                catch (TargetInvocationException e)
                {
                    Drop();
                    throw e.InnerException;
                }
                catch
                {
                    Drop();
                    throw;
                }
            };
            Task<object> run = RetryPolicy != null ? RetryPolicy.ExecuteAsync(once) : once();
            object ret;
            if (typeof(Task).IsAssignableFrom(method.ReturnType))
                ret = method.ReturnType.IsGenericType
                    ? typeof(ServiceConsumer<T>).GetMethod("Cast", BindingFlags.NonPublic | BindingFlags.Static)
                        .MakeGenericMethod(method.ReturnType.GetGenericArguments()[0]).Invoke(null, new object[] { run })
                    : run;
            else
                ret = run.GetAwaiter().GetResult();
            return new ReturnMessage(ret, null, 0, call.LogicalCallContext, call);
        }

        private static async Task<TResult> Cast<TResult>(Task<object> task)
        {
            return (TResult)await task;
        }

        private object Client()
        {
            if (client == null || client.State == CommunicationState.Faulted || client.State == CommunicationState.Closed)
                client = factory();
            return client;
        }

        private void Drop()
        {
            if (client != null && client.State == CommunicationState.Faulted)
            {
                client.Abort();
                client = null;
            }
        }

        public void Dispose()
        {
            if (client == null)
                return;
            if (client.State == CommunicationState.Faulted)
                client.Abort();
            else
            {
                try { client.Close(); } catch { client.Abort(); }
            }
            client = null;
        }
    }
}
