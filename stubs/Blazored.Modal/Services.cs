// Stand-in for the Blazored.Modal package (not served by NuGet here), written from this project's
// callers: a modal service that the provider component cascades, and what a modal calls to close.
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace Blazored.Modal.Services
{
    public interface IModalService
    {
        /// <summary>
        /// Shows a component of type T in the modal provider.
        /// </summary>
        IModalReference Show<T>(string title, ModalOptions options) where T : IComponent;
    }

    public interface IModalReference
    {
        /// <summary>
        /// Completes when the modal closes or is cancelled.
        /// </summary>
        Task<ModalResult> Result { get; }
    }
}

namespace Blazored.Modal
{
    using System;
    using Blazored.Modal.Services;

    public class ModalOptions
    {
        /// <summary>
        /// The shown component draws its own frame; the provider adds no title bar.
        /// </summary>
        public bool UseCustomLayout { get; set; }
    }

    public class ModalResult
    {
        public bool Cancelled { get; private set; }

        public object Data { get; private set; }

        public static ModalResult Ok(object data) => new ModalResult { Data = data };

        public static ModalResult Cancel() => new ModalResult { Cancelled = true };
    }

    /// <summary>
    /// One shown modal: cascaded to the shown component, which closes or cancels it.
    /// </summary>
    public class BlazoredModalInstance : IModalReference
    {
        private readonly TaskCompletionSource<ModalResult> result = new TaskCompletionSource<ModalResult>(TaskCreationOptions.RunContinuationsAsynchronously);

        internal BlazoredModalInstance(Type componentType, string title, ModalOptions options)
        {
            this.ComponentType = componentType;
            this.Title = title;
            this.Options = options ?? new ModalOptions();
        }

        internal event Action Closed;

        public Type ComponentType { get; }

        public string Title { get; }

        public ModalOptions Options { get; }

        public Task<ModalResult> Result => this.result.Task;

        public Task CloseAsync(ModalResult modalResult)
        {
            this.Closed?.Invoke();
            this.result.TrySetResult(modalResult);
            return Task.CompletedTask;
        }

        public Task CancelAsync() => this.CloseAsync(ModalResult.Cancel());
    }

    public class ModalService : IModalService
    {
        internal event Action<BlazoredModalInstance> Shown;

        public IModalReference Show<T>(string title, ModalOptions options) where T : IComponent
        {
            var instance = new BlazoredModalInstance(typeof(T), title, options);
            this.Shown?.Invoke(instance);
            return instance;
        }
    }

    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddBlazoredModal(this IServiceCollection services)
        {
            return services.AddScoped<IModalService, ModalService>();
        }
    }
}
