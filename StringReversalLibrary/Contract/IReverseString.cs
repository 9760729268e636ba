/*
 * Declares a WCF service contract with one operation that reverses a string.
 */
using System.ServiceModel;

namespace StringReversalLibrary.Contract {
    [ServiceContract]
    public interface IReverseString {
        [OperationContract]
        string ReverseString(string value);
    }
}
