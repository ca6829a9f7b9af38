/*
 * Declares a WCF service contract with one operation that takes a byte array and returns one. The
 * Name arguments fix the wire names of the contract, operation, parameter and result.
 */
using System.Reflection;
using System.ServiceModel;

[Obfuscation(Exclude = true, StripAfterObfuscation = false)]
[ServiceContract(Name = "hKbV0NIkrxmjDtgaD7cJbeLP")]
public interface IDataTransform
{
    [OperationContract(Name = "EIGwTGOrLkVIf0FnPhJw9iR")]
    [Obfuscation(Exclude = true, StripAfterObfuscation = false)]
    [return: MessageParameter(Name = "EIGwTGOrLkVIf0FnPhJw9iRResult")]
    byte[] Transform([MessageParameter(Name = "d2QSbxaR18gYVFU8I0")] byte[] data);
}
