/*
 * Two breadcrumb methods with empty bodies, so calls to them compile and run but record nothing.
 */
using System.Runtime.CompilerServices;

namespace Common
{
    public static class DebugHelpers
    {        
        public static void DropDebugBreadcrumb(string owner, string description)
        {
            
        }

        /// <summary>
        /// The caller-info attributes make the compiler fill in the calling member, file path and
        /// line number.
        /// </summary>
        public static void DropDebugBreadcrumb(string message = "", [CallerMemberName] string memberName = "", [CallerFilePath] string sourceFilePath = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            
        }
    }  
}
