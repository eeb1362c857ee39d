/*
 * Tests QUANELIA in process, without Host: IsDisplaySpecial, DVAuthWin's directory facts and
 * listings, and GetParamsUserGroups. Each directory test first checks the local computer, then
 * calls JoinDomain, which points DOMAIN_LDIF at stubs/domain.ldif. xUnit creates a new instance
 * for each test and disposes it afterwards, clearing DOMAIN_LDIF, so every test starts outside the
 * domain.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Web;
using QUANELIA;
using Xunit;

namespace Tests
{
    /// <summary>
    /// One class, so that the tests that set DOMAIN_LDIF never run beside those that read it.
    /// </summary>
    public class QUANELIATests : IDisposable
    {
        /// <summary>
        /// A new DVAuthWin for each test, since xUnit constructs the class once per test.
        /// </summary>
        private readonly DVAuthWin auth = new DVAuthWin();

        private static void JoinDomain()
        {
            // The file is read straight from stubs, not from a Host copy, because these tests
            // never write to it.
            Environment.SetEnvironmentVariable("DOMAIN_LDIF", Path.Combine(Host.Stubs(), "domain.ldif"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("DOMAIN_LDIF", null);
        }

        [Fact]
        public void IsDisplaySpecialMatchesANumberANameOrBoth()
        {
            DVDateTime dateTime = new DVDateTime();
            Assert.True(dateTime.IsDisplaySpecial("2024"));
            Assert.True(dateTime.IsDisplaySpecial("Émile.Zola"));
            Assert.True(dateTime.IsDisplaySpecial("12 abc-xyz"));
            // A digits-and-dashes text fails, although a number alone and a number followed by a
            // name both pass.
            Assert.False(dateTime.IsDisplaySpecial("12-03-2024"));
            Assert.Throws<ArgumentNullException>(() => dateTime.IsDisplaySpecial(null));
        }

        [Fact]
        public void GivesTheDirectoryFactsOfTheLocalComputerAndOfTheDomain()
        {
            // Outside the domain the type is 2 and the SID is empty; after JoinDomain the type
            // becomes 1.
            Assert.Equal(2, auth.GetDirectoryType());
            Assert.Equal("", auth.GetDomainSID());
            Assert.Equal(Environment.UserName, auth.GetUser());

            JoinDomain();
            Assert.Equal(1, auth.GetDirectoryType());
            Assert.Equal("S-1-5-21-1004336348-1177238915-682003330", auth.GetDomainSID());
        }

        [Fact]
        public void ListsTheGroupsAndUsersOfTheLocalComputerAndOfTheDomain()
        {
            foreach (string[] names in new[] { auth.GetAllGroups(2), auth.GetAllUsers(2) })
            {
                Assert.Contains("root", names);
                // The names must come back already sorted, compared with the default string
                // ordering.
                Assert.Equal(names.OrderBy(n => n), names);
            }
            // Without a domain, type 1 gives null, as do the types 3 and 0.
            Assert.Null(auth.GetAllGroups(1));
            Assert.Null(auth.GetAllGroups(3));
            Assert.Null(auth.GetAllUsers(0));

            JoinDomain();
            Assert.Equal(new[] { "Editors", "Readers" }, auth.GetAllGroups(1));
            Assert.Equal(new[] { "Jean Martin", "Marie Dupont" }, auth.GetAllUsers(1));
        }

        [Fact]
        public void GetGroupsKeepsTheGroupsThatTheDirectoryHolds()
        {
            JoinDomain();
            // A group is kept whether or not it has the DVWEB\ prefix, unknown groups are dropped,
            // and the result is not in input order.
            Assert.Equal(new[] { "Editors", "Readers" }, auth.GetGroups(1, Accounts("DVWEB\\Readers", "Editors", "DVWEB\\Others")));
            // When no group matches, the result is null, not an empty array.
            Assert.Null(auth.GetGroups(1, Accounts("Others")));
        }

        [Fact]
        public void GetParamsUserGroupsSetsTheUserAndTheJoinedGroups()
        {
            // The parameters are built inside a request, as in the pages, so a current HttpContext
            // is set first.
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/dvweb/", ""), new HttpResponse(TextWriter.Null));
            foreach (string[] groups in new[] { new[] { "Editors", "Readers" }, null })
            {
                SqlCommand command = new SqlCommand();
                ClsSQL.GetParamsUserGroups(command.Parameters, "jean", groups);
                Assert.Equal("jean", command.Parameters["@User"].Value);
                // Two groups are joined with ";" as "Editors;Readers", and null groups give an
                // empty string.
                Assert.Equal(groups == null ? "" : "Editors;Readers", command.Parameters["@Groups"].Value);
            }
        }

        private static IdentityReferenceCollection Accounts(params string[] names)
        {
            IdentityReferenceCollection accounts = new IdentityReferenceCollection();
            foreach (string name in names)
                accounts.Add(new NTAccount(name));
            return accounts;
        }
    }
}
