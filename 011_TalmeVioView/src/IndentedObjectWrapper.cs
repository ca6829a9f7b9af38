/*
 * Wraps a value with an indent count and an indent string. ToString prefixes the value's text with
 * IndentString repeated IndentCount times, but only when both are set. The implicit conversion
 * returns the wrapped value.
 */
namespace TalmeVio.View
{
    public class IndentedObjectWrapper<T> 
    {
        public IndentedObjectWrapper(T obj)
        {
            Object = obj;
        }

        public static implicit operator T (IndentedObjectWrapper<T> wrapper)
        {
            return wrapper.Object;
        }
        
        public T Object { get; private set; }
      
        public int IndentCount { get; set; }

        public string IndentString { get; set; }    

        public override string ToString()
        {
            if (IndentCount > 0 && !string.IsNullOrEmpty(IndentString))
            {
                return IndentString.Repeat(IndentCount) + Object.ToString();
            }

            return Object.ToString();
        }   

    }
}
