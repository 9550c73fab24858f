// Stand-in for SharePoint's web part connections: SPWebPartConnection (a connection declared in the page's markup, as
// SharePoint's SPProxyWebPartManager holds them), TransformableFilterValuesToFilterValuesTransformer (presents a provider's
// ITransformableFilterValues to a consumer as IFilterValues) and the Query String (URL) Filter web part (an IWebPartField
// provider of a query string parameter). SharePointPage activates the connections at LoadComplete, as WebPartManager does.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.WebPartPages;

namespace StandIn
{
    /// <summary>A connection between two web parts of the page, by their IDs. With MappedConsumerParameterName, a filter values
    /// provider is connected to a filter values consumer through the transformer (the consumer parameter chosen).</summary>
    public class SPWebPartConnection : Control
    {
        public string ProviderID { get; set; }
        public string ConsumerID { get; set; }
        public string MappedConsumerParameterName { get; set; }

        /// <summary>Gets the provider's interface from its provider connection point (a method without parameters returning an
        /// interface; Mono lacks the connection attributes) and hands it to the consumer's connection point taking that interface,
        /// or the transformer to the one taking IFilterValues.</summary>
        public void Activate()
        {
            Control provider = Page.FindControl(ProviderID), consumer = Page.FindControl(ConsumerID);
            if (provider == null || consumer == null) throw new InvalidOperationException("connection " + ID + ": no web part " + (provider == null ? ProviderID : ConsumerID));
            foreach (MethodInfo get in provider.GetType().GetMethods().Where(m => !m.IsSpecialName && m.ReturnType.IsInterface
                && m.GetParameters().Length == 0 && m.DeclaringType.Assembly != typeof(Control).Assembly))
            {
                MethodInfo set = ConsumerPoint(consumer, get.ReturnType);
                if (set != null) { set.Invoke(consumer, new[] { get.Invoke(provider, null) }); return; }
                set = get.ReturnType == typeof(ITransformableFilterValues) ? ConsumerPoint(consumer, typeof(IFilterValues)) : null;
                if (set != null) { set.Invoke(consumer, new object[] { new TransformableFilterValuesToFilterValuesTransformer((ITransformableFilterValues)get.Invoke(provider, null), MappedConsumerParameterName) }); return; }
            }
            throw new InvalidOperationException("connection " + ID + ": " + ProviderID + " provides nothing " + ConsumerID + " consumes");
        }

        static MethodInfo ConsumerPoint(Control consumer, Type type)
        {
            return consumer.GetType().GetMethods().FirstOrDefault(m => !m.IsSpecialName && m.ReturnType == typeof(void)
                && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == type);
        }
    }

    /// <summary>SharePoint's transformer: ParameterName is the consumer parameter chosen in the connection, ParameterValues the provider's.</summary>
    public class TransformableFilterValuesToFilterValuesTransformer : IFilterValues
    {
        readonly ITransformableFilterValues provider;
        public TransformableFilterValuesToFilterValuesTransformer(ITransformableFilterValues provider, string mappedConsumerParameterName)
        { this.provider = provider; MappedConsumerParameterName = mappedConsumerParameterName; }

        public string MappedConsumerParameterName { get; private set; }
        public ReadOnlyCollection<ConsumerParameter> ConsumerParameters { get; private set; }
        public string ParameterName { get { return MappedConsumerParameterName; } }
        public ReadOnlyCollection<string> ParameterValues { get { return provider.ParameterValues; } }
        public void SetConsumerParameters(ReadOnlyCollection<ConsumerParameter> parameters) { ConsumerParameters = parameters; }
    }

    /// <summary>SharePoint's Query String (URL) Filter web part: provides the value of the request's query string parameter
    /// QueryStringParameterName as the field FilterName. Shown only in edit mode, as SharePoint's filter web parts.</summary>
    public class QueryStringFilterWebPart : WebPart, IWebPartField
    {
        public string QueryStringParameterName { get; set; }
        public string FilterName { get; set; }

        public IWebPartField GetFieldInterface() { return this; } // the provider connection point
        public PropertyDescriptor Schema { get { return new FieldDescriptor(string.IsNullOrEmpty(FilterName) ? QueryStringParameterName : FilterName); } }
        public void GetFieldValue(FieldCallback callback) { callback(HttpContext.Current.Request.QueryString[QueryStringParameterName]); }

        protected override void OnPreRender(EventArgs e) { base.OnPreRender(e); Visible = SharePointPage.EditMode; }
        protected override void RenderContents(HtmlTextWriter w)
        { w.Write(HttpUtility.HtmlEncode("Query String (URL) Filter: " + QueryStringParameterName + " → " + Schema.Name)); }

        class FieldDescriptor : PropertyDescriptor
        {
            public FieldDescriptor(string name) : base(name, null) { }
            public override Type ComponentType { get { return typeof(object); } }
            public override Type PropertyType { get { return typeof(string); } }
            public override bool IsReadOnly { get { return true; } }
            public override bool CanResetValue(object component) { return false; }
            public override object GetValue(object component) { return null; }
            public override void ResetValue(object component) { }
            public override void SetValue(object component, object value) { }
            public override bool ShouldSerializeValue(object component) { return false; }
        }
    }
}
