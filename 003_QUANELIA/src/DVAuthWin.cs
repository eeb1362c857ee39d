/*
 * Exposes Windows identity and directory lookups to COM clients and to ClsSQL. GetDirectoryType
 * classifies the machine as domain-joined (1) or standalone (2). GetAllGroups and GetAllUsers use
 * that code to choose between an LDAP search of the domain and a WinNT enumeration of local
 * accounts. GetGroups intersects the caller's token groups with the full group list, so it returns
 * only names the directory knows, sorted. Most lookup failures are caught and come back as null or
 * an empty string rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Security.Principal;
using System.Collections.Specialized;
using System.Web;

namespace QUANELIA
{
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    public interface IDVAuthWin
    {
        [System.Runtime.InteropServices.ComVisibleAttribute(true)]
        Int32 GetDirectoryType();

        [System.Runtime.InteropServices.ComVisibleAttribute(true)]
        string GetDomainSID();

        [System.Runtime.InteropServices.ComVisibleAttribute(true)]
        string GetUser();

        /// <summary>
        /// The COM interface declares only this one-argument overload; the overload that takes an
        /// IdentityReferenceCollection is not declared here.
        /// </summary>
        [System.Runtime.InteropServices.ComVisibleAttribute(true)]
        string[] GetGroups(Int32 DirectoryType);

        [System.Runtime.InteropServices.ComVisibleAttribute(true)]
        string[] GetAllGroups(Int32 DirectoryType);

        [System.Runtime.InteropServices.ComVisibleAttribute(true)]
        string[] GetAllUsers(Int32 DirectoryType);
    }

    [System.Runtime.InteropServices.Guid("A297C5F1-5652-439e-AD54-663807289D45")]
    [System.Runtime.InteropServices.ComVisibleAttribute(true)]
    public class DVAuthWin : IDVAuthWin
    {
        /// <summary>
        /// Domain.GetComputerDomain throws when the machine is not in a domain, and any exception
        /// yields 2. Callers pass this code straight into GetAllGroups and GetAllUsers.
        /// </summary>
        public Int32 GetDirectoryType()
        {
            try
            {
                Domain myDomain = Domain.GetComputerDomain();
                return 1;
            }
            catch
            {
                return 2;
            }
        }

        public string GetDomainSID()
        {
            try
            {
                Domain myDomain = Domain.GetComputerDomain();
                DirectoryEntry myDirectoryEntry = myDomain.GetDirectoryEntry();
                // objectSid holds the binary SID, read from offset 0; Value renders it in the
                // "S-1-5-..." string form. Any failure returns an empty string.
                SecurityIdentifier mySID = new SecurityIdentifier((byte[])myDirectoryEntry.Properties["objectSid"].Value, 0);

                return mySID.Value;
            }
            catch
            {
                return string.Empty;
            }
        }

        public string GetUser()
        {
            WindowsIdentity currentUser = WindowsIdentity.GetCurrent();
            return currentUser.Name;
        }

        /// <summary>
        /// Each SID is translated to an account name and its domain prefix is stripped. The name is
        /// kept only when it equals an entry of the full group list. For example, with token groups
        /// "BUILTIN\\Users" and "CORP\\Sales" and a full list holding only "Sales", the result is
        /// {"Sales"}.
        /// </summary>
        public string[] GetGroups(Int32 DirectoryType, IdentityReferenceCollection irc)
        {
            string[] myAllGroups;
            StringCollection myGroups = new StringCollection();
            NTAccount myGroupName;
            string[] mySplitGroupName;

            myAllGroups = GetAllGroups(DirectoryType);

            // Walked by index, because Mono's IdentityReferenceCollection cannot be enumerated.
            for (Int32 i = 0; i < irc.Count; i++)
            {
                IdentityReference group = irc[i];
                // A SID that cannot be translated throws, and the catch skips that group instead
                // of failing the whole call.
                try
                {
                    if (group.IsValidTargetType(typeof(NTAccount)))
                    {
                        myGroupName = (group.Translate(typeof(NTAccount))) as NTAccount;
                        mySplitGroupName = (myGroupName.Value).Split('\\');
                        for (Int32 j = 0; j < myAllGroups.Length; j++)
                        {
                            // One part is a bare name and two parts are "domain\\name". Names with
                            // more backslashes never match. The comparison is case-sensitive.
                            if ((mySplitGroupName.Length == 1) && (mySplitGroupName[0] == myAllGroups[j]))
                                myGroups.Add(mySplitGroupName[0]);
                            if ((mySplitGroupName.Length == 2) && (mySplitGroupName[1] == myAllGroups[j]))
                                myGroups.Add(mySplitGroupName[1]);
                        }
                    }
                }
                catch
                {

                }
            }

            // The result is null rather than an empty array; ClsSQL turns null into an empty
            // @Groups value.
            if (myGroups.Count == 0)
                return null;
            else
            {
                string[] myGroupArray = new string[myGroups.Count];
                myGroups.CopyTo(myGroupArray, 0);
                Array.Sort(myGroupArray);
                return myGroupArray;
            }
        }

        public string[] GetGroups(Int32 DirectoryType)
        {
            WindowsIdentity currentUser = WindowsIdentity.GetCurrent();
            IdentityReferenceCollection irc = currentUser.Groups;

            return GetGroups(DirectoryType, irc);
        }

        public string[] GetAllGroups(Int32 DirectoryType)
        {
            StringCollection myGroups = new StringCollection();
            string[] myGroupArray;

            if (DirectoryType == 1)
            {
                DirectoryEntry RootDSE = null;
                DirectoryEntry Domain = null;

                try
                {
                    RootDSE = new DirectoryEntry("LDAP://rootDSE");
                    // defaultNamingContext gives the domain's distinguished name, such as
                    // "DC=corp,DC=com", which becomes the search root.
                    Domain = new DirectoryEntry("LDAP://" + RootDSE.Properties["defaultNamingContext"][0]);
                    DirectorySearcher Searcher = new DirectorySearcher(Domain);
                    Searcher.Filter = "(&(objectCategory=Group)(objectClass=Group))";
                    // The searcher and its results hold directory handles until they are disposed.
                    using (Searcher)
                    using (SearchResultCollection searchResults = Searcher.FindAll())
                    {
                        foreach (SearchResult searchResult in searchResults)
                        {
                            // A result without a Name value throws here, and the catch below
                            // discards the whole list.
                            myGroups.Add((String)searchResult.Properties["Name"][0]);
                        }
                    }
                }
                catch
                {
                    // In the domain branch any failure returns null and drops entries already
                    // collected; the finally block still runs.
                    return null;
                }
                finally
                {
                    // Each entry is checked for null because construction may fail before both are
                    // assigned.
                    if (RootDSE != null) { RootDSE.Close(); }
                    if (Domain != null) { Domain.Close(); }
                }
            }
            else if (DirectoryType == 2)
            {
                try
                {
                    // The WinNT provider lists the local computer's accounts, and SchemaFilter
                    // limits the children to the Group class.
                    DirectoryEntry localMachine = new DirectoryEntry("WinNT://" + System.Environment.MachineName + ",Computer");
                    using (localMachine)
                    {
                        localMachine.Children.SchemaFilter.Add("Group");
                        foreach (DirectoryEntry child in localMachine.Children)
                            myGroups.Add((string)child.Properties["Name"][0]);
                    }
                }
                catch (System.Exception ex)
                {
                    // Here a failure only ends the enumeration, so the groups read before it are
                    // still returned.
                    string myError = ex.Message;
                }
            }

            // A DirectoryType other than 1 or 2 skips both branches and yields null.
            if (myGroups.Count == 0)
                return null;
            else {
                myGroupArray = new string[myGroups.Count];
                myGroups.CopyTo(myGroupArray, 0);
                Array.Sort(myGroupArray);
                return myGroupArray;
            }
        }

        /// <summary>
        /// Follows the same steps as GetAllGroups, with a Person/User LDAP filter and the "User"
        /// WinNT schema class.
        /// </summary>
        public string[] GetAllUsers(Int32 DirectoryType)
        {
            StringCollection myUsers = new StringCollection();
            string[] myUserArray;

            if (DirectoryType == 1)
            {
                DirectoryEntry RootDSE = null;
                DirectoryEntry Domain = null;
                try
                {
                    RootDSE = new DirectoryEntry("LDAP://rootDSE");
                    Domain = new DirectoryEntry("LDAP://" + RootDSE.Properties["defaultNamingContext"][0]);
                    DirectorySearcher Searcher = new DirectorySearcher(Domain);
                    Searcher.Filter = "(&(objectCategory=Person)(objectClass=User))";
                    using (Searcher)
                    using (SearchResultCollection searchResults = Searcher.FindAll())
                    {
                        foreach (SearchResult searchResult in searchResults)
                        {
                            myUsers.Add((String)searchResult.Properties["Name"][0]);
                        }
                    }
                }
                catch
                {
                    return null;
                }
                finally
                {
                    if (RootDSE != null) { RootDSE.Close(); }
                    if (Domain != null) { Domain.Close(); }
                }
            }
            else if (DirectoryType == 2)
            {
                // On failure in this branch the users read so far are kept and returned.
                try
                {
                    DirectoryEntry localMachine = new DirectoryEntry("WinNT://" + System.Environment.MachineName + ",Computer");
                    using (localMachine)
                    {
                        localMachine.Children.SchemaFilter.Add("User");
                        foreach (DirectoryEntry child in localMachine.Children)
                            myUsers.Add((string)child.Properties["Name"][0]);
                    }
                }
                catch
                {
                    
                }
            }

            if (myUsers.Count == 0)
                return null;
            else {
                myUserArray = new string[myUsers.Count];
                myUsers.CopyTo(myUserArray, 0);
                Array.Sort(myUserArray);
                return myUserArray;
            }
        }
    }
}
