// Stand-in for SharePoint's web part connection interfaces (Microsoft.SharePoint.WebPartPages): ITransformableFilterValues,
// IFilterValues, ConsumerParameter, ConsumerParameterCapabilities.
using System;
using System.Collections.ObjectModel;

namespace Microsoft.SharePoint.WebPartPages
{
    public interface ITransformableFilterValues
    {
        bool AllowAllValue { get; }
        bool AllowEmptyValue { get; }
        bool AllowMultipleValues { get; }
        string ParameterName { get; }
        ReadOnlyCollection<string> ParameterValues { get; }
    }

    public interface IFilterValues
    {
        string ParameterName { get; }
        ReadOnlyCollection<string> ParameterValues { get; }
        void SetConsumerParameters(ReadOnlyCollection<ConsumerParameter> parameters);
    }

    [Flags]
    public enum ConsumerParameterCapabilities { None = 0, SupportsMultipleValues = 1, SupportsAllValue = 2, SupportsEmptyValue = 4 }

    public sealed class ConsumerParameter
    {
        public ConsumerParameter(string name, ConsumerParameterCapabilities capabilities) { Name = name; Capabilities = capabilities; }
        public string Name { get; private set; }
        public ConsumerParameterCapabilities Capabilities { get; private set; }
    }
}
