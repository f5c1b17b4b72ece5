// Stand-in for the Blazored.Modal package (not served by NuGet here): the provider component.
using Blazored.Modal.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Blazored.Modal
{
    /// <summary>
    /// Cascades the modal service to its child content and shows the modal that is open.
    /// </summary>
    public class CascadingBlazoredModal : ComponentBase
    {
        private BlazoredModalInstance current;

        [Inject] private IModalService ModalService { get; set; }

        [Parameter] public RenderFragment ChildContent { get; set; }

        protected override void OnInitialized()
        {
            ((ModalService)this.ModalService).Shown += instance =>
            {
                instance.Closed += () =>
                {
                    this.current = null;
                    this.InvokeAsync(this.StateHasChanged);
                };
                // This stub shows one modal at a time: a newly shown one replaces the current one,
                // whereas Blazored.Modal keeps every open modal and stacks them.
                this.current = instance;
                this.InvokeAsync(this.StateHasChanged);
            };
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CascadingValue<IModalService>>(0);
            builder.AddAttribute(1, "Value", this.ModalService);
            builder.AddAttribute(2, "IsFixed", true);
            builder.AddAttribute(3, "ChildContent", this.ChildContent);
            builder.CloseComponent();

            var instance = this.current;
            if (instance == null)
            {
                return;
            }

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "blazored-modal-overlay");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "blazored-modal");
            if (!instance.Options.UseCustomLayout)
            {
                builder.OpenElement(8, "h3");
                builder.AddContent(9, instance.Title);
                builder.CloseElement();
            }

            builder.OpenComponent<CascadingValue<BlazoredModalInstance>>(10);
            builder.AddAttribute(11, "Value", instance);
            builder.AddAttribute(12, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent(13, instance.ComponentType);
                content.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
