// Stand-in for the product's web framework (WAF), a host program to be had nowhere: the entries its
// code writes to System.Diagnostics.Trace.
namespace WAFdbComponents
{
    public enum TraceCategoryEnum
    {
        Report,
        DbFindTrace,
        Error
    }

    public class TraceData
    {
        public TraceData(TraceCategoryEnum category, string message)
        {
            Category = category;
            Message = message;
        }

        public TraceCategoryEnum Category { get; private set; }
        public string Message { get; private set; }

        public override string ToString()
        {
            return Category + ": " + Message;
        }
    }

    public class TraceDataError : TraceData
    {
        public TraceDataError(string message) : base(TraceCategoryEnum.Error, message)
        {
        }
    }
}
