/*
 * Holds either a success value or an error, depending on which constructor runs. The other member
 * keeps its type's default value, and IsSuccess records which one was set.
 */
namespace Elmerio.Common
{
    public class GenericResult<TSuccess, TError>
    {
        public GenericResult(TSuccess result)
        {
            IsSuccess = true;
            Result = result;
        }

        public GenericResult(TError error)
        {
            IsSuccess = false;
            Error = error;
        }

        public bool IsSuccess { get; private set; }
        public TSuccess Result { get; private set; }
        public TError Error { get; private set; }

    }
}
