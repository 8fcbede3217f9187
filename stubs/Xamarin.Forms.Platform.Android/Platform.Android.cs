// Stand-in for Xamarin.Forms.Platform.Android (Forms.Init, FormsAppCompatActivity, ViewRenderer, ElementChangedEventArgs): headless renderers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static void Init(global::Android.Content.Context activity, global::Android.OS.Bundle bundle)
        {
            var assemblies = new List<Assembly> { activity.GetType().Assembly };
            assemblies.AddRange(AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.IsDefined(typeof(DependencyAttribute)) || a.IsDefined(typeof(ExportRendererAttribute))));
            Registrar.RegisterAssemblies(assemblies);
            FormsDevice.MainThread = SynchronizationContext.Current;
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::AndroidX.AppCompat.App.AppCompatActivity
    {
        public static int TabLayoutResource { get; set; }
        public static int ToolbarResource { get; set; }

        protected void LoadApplication(Application application)
        {
            Application.Current = application;
            FormsDevice.PageShown -= OnPageShown;
            FormsDevice.PageShown += OnPageShown;
            // Renderers are made only for the current page of a NavigationPage and for pages later
            // reported through PageShown, and nothing is drawn.
            Page page = application.MainPage is NavigationPage navigationPage ? navigationPage.CurrentPage : application.MainPage;
            if (page != null)
            {
                OnPageShown(page);
            }
        }

        void OnPageShown(Page page)
        {
            RendererRegistry.CreateRenderers(page, this);
        }

        // as AppCompat Forms does by default: the page disappears when another activity covers this one and appears again on return
        bool paused;

        protected override void OnPause()
        {
            paused = true;
            ShownPage()?.SendDisappearing();
        }

        protected override void OnResume()
        {
            if (!paused) return;
            paused = false;
            ShownPage()?.SendAppearing();
        }

        static Page ShownPage()
        {
            Page page = Application.Current?.MainPage;
            return page is NavigationPage navigationPage ? navigationPage.CurrentPage : page;
        }
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    internal interface IElementRenderer
    {
        void SetElement(Element element);
    }

    public abstract class ViewRenderer<TView, TNativeView> : global::Android.Views.View, IElementRenderer
        where TView : View where TNativeView : global::Android.Views.View
    {
        protected ViewRenderer(global::Android.Content.Context context) : base(context)
        {
        }

        public TView Element { get; private set; }
        public TNativeView Control { get; private set; }

        /// <summary>
        /// Only stores the control, whereas Xamarin.Forms also adds it to the renderer's view and
        /// lays it out.
        /// </summary>
        protected void SetNativeControl(TNativeView control)
        {
            Control = control;
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TView> e)
        {
        }

        /// <summary>
        /// OnElementChanged is the only callback, so later property changes on the element never
        /// reach the renderer, as they do in Xamarin.Forms through OnElementPropertyChanged.
        /// </summary>
        void IElementRenderer.SetElement(Element element)
        {
            TView old = Element;
            Element = (TView)element;
            OnElementChanged(new ElementChangedEventArgs<TView>(old, Element));
        }
    }

    public static class RendererRegistry
    {
        static readonly ConditionalWeakTable<Element, global::Android.Views.View> Renderers = new ConditionalWeakTable<Element, global::Android.Views.View>();

        public static global::Android.Views.View GetRenderer(Element element)
        {
            return Renderers.TryGetValue(element, out global::Android.Views.View renderer) ? renderer : null;
        }

        public static bool HasRenderer(Element element)
        {
            return GetRenderer(element) != null;
        }

        internal static void CreateRenderers(Element element, global::Android.Content.Context context)
        {
            Type rendererType = Registrar.GetRendererType(element.GetType());
            if (rendererType != null && GetRenderer(element) == null)
            {
                var renderer = (global::Android.Views.View)Activator.CreateInstance(rendererType, context);
                Renderers.Add(element, renderer);
                ((IElementRenderer)renderer).SetElement(element);
            }
            foreach (Element child in element.LogicalChildren.ToList())
            {
                CreateRenderers(child, context);
            }
        }
    }
}
