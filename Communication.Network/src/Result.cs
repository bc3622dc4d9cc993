/*
 * Wraps a call's Value with a State that callers treat as success only when 0; Message is optional
 * text.
 */
namespace Communication.Network
{
    public class Result<T>
    {
        public int State { get; set; }

        public string Message { set; get; }
        public T Value { get; set; }

        public Result() : this(default(T))
        {
            
        }

        public Result(T value)
        {
            this.Value = value;
        }
    }
}
