/*
 * Names the reference and requisite that GetJobs reads substitution records from.
 */
namespace Renmeno.WebAccess.Gadget
{
    public class Constants
    {
        public static string REFERENCE_REPLACING_USERS => "ЗМЩ";
        public static string REPLACEABLE_USER_REQUISITE_NAME => "ISBReplaceableUser";
    } 
}
