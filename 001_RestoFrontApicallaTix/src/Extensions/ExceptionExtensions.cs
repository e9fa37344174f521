/*
 * Follows the InnerException chain to the innermost exception: for A wrapping B wrapping C it
 * returns C, and a null input returns null.
 */
using System;

namespace Resto.Front.Api.callaTix.Extensions
{
    public static class ExceptionExtensions
    {
        public static Exception GetInnerException(this Exception ex)
        {
            if (ex == null)
            {
                return ex;
            }

            var result = ex;
            while (result.InnerException != null)
            {
                result = result.InnerException;
            }
            return result;
        }
    }
}
