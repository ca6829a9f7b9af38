/*
 * Value kinds, spreadsheet error codes and IValue, the value passed between host and functions:
 * Type names its kind, each Is* property tests one kind, and a matching property reads or writes
 * it.
 */
namespace TalmeVio.Web.Extensions.Functions
{
   public enum ValueType
   {
      /// <summary>
      /// Variant is -1; Number to Error follow Empty implicitly as 1 to 4.
      /// </summary>
      Variant = -1,
      Empty = 0,
      Number,
      Text,
      Logical,
      Error
   }

   public enum ValueError
   {
      None = 0,
      Null,
      Div0,
      Value,
      Ref,
      Name,
      Num,
      NA
   }

   public interface IValue
   {
      ValueType Type { get; }

      bool IsEmpty { get; }
      void SetEmpty();

      bool IsText { get; }
      string Text { get; set; }

      bool IsNumber { get; }
      double Number { get; set; }

      bool IsLogical { get; }
      bool Logical { get; set; }

      bool IsError { get; }
      ValueError Error { get; set; }

      /// <summary>
      /// Sets an array of double numbers.
      /// </summary>
      void SetArray(double[,] numbers);

      /// <summary>
      /// Sets a variant array of values.
      /// </summary>
      void SetArray(object[,] values);
   }
}
