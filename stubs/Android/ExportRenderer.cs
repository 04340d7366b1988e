// Stand-in for Xamarin.Forms.Platform.Android's ExportRendererAttribute (no Android here): the
// assembly attribute that names the renderer of a Forms view; Forms.Init registers them, as the
// platform's does, so Registrar.Registered tells which renderer a view would get.
using System;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }
}
