/*
 * Runs QUANELIA's date and authorization helpers from the command line and prints each result. The
 * first argument is the text for IsDisplaySpecial, the second is the user, and any further
 * arguments are group names. The groups that GetGroups keeps from those names are then passed,
 * together with the user, to GetParamsUserGroups, which fills the @User and @Groups SQL
 * parameters.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Web;
using QUANELIA;

namespace QuaneliaExample
{
    /// <summary>
    /// Calls QUANELIA as the dvweb pages do, for a text, a user name and group names.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // Fewer than two arguments prints the usage line and exits with -1, before any
            // directory is queried.
            if (args.Length < 2)
            {
                Console.WriteLine("QuaneliaExample.exe text user [group ...]");
                return -1;
            }

            Console.WriteLine("IsDisplaySpecial = " + new DVDateTime().IsDisplaySpecial(args[0]));

            DVAuthWin auth = new DVAuthWin();
            // The directory type is read once and passed to each listing call, so every call
            // queries the same directory.
            int directoryType = auth.GetDirectoryType();
            Console.WriteLine("GetDirectoryType = " + directoryType);
            Console.WriteLine("GetDomainSID = " + auth.GetDomainSID());
            Console.WriteLine("GetUser = " + auth.GetUser());
            Console.WriteLine("GetAllGroups = " + Join(auth.GetAllGroups(directoryType)));
            Console.WriteLine("GetAllUsers = " + Join(auth.GetAllUsers(directoryType)));

            IdentityReferenceCollection identityGroups = new IdentityReferenceCollection();
            // Each argument after the user becomes an NTAccount; with only two arguments the
            // collection stays empty.
            foreach (string group in args.Skip(2))
                identityGroups.Add(new NTAccount(group));
            string[] groups = auth.GetGroups(directoryType, identityGroups);
            Console.WriteLine("GetGroups = " + Join(groups));

            // The pages set @User and @Groups inside a request.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/dvweb/", ""), new HttpResponse(TextWriter.Null));
            SqlCommand command = new SqlCommand();
            // groups can be null here, since Join prints "(null)" for that case, and it is passed
            // on as it is.
            ClsSQL.GetParamsUserGroups(command.Parameters, args[1], groups);
            Console.WriteLine("@User = " + command.Parameters["@User"].Value);
            Console.WriteLine("@Groups = " + command.Parameters["@Groups"].Value);
            return 0;
        }

        static string Join(string[] values)
        {
            // A null array prints "(null)", so it stays distinct from an empty array, which prints
            // nothing.
            return values == null ? "(null)" : string.Join(", ", values);
        }
    }
}
