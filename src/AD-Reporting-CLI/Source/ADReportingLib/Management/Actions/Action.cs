/*
 * Carries out directory management actions as LDAP requests on one object, named by its
 * distinguished name, over a connection the caller owns. Each Execute goes through shared helpers:
 * ReadValues fetches one attribute with a base-scope search, and Modify sends a modify request
 * with a single value. Enable and Disable change one bit of userAccountControl by reading it and
 * then replacing it. The group actions modify the group entry, not the object itself. Move renames
 * the object under a new parent. The XmlInclude list lets scheduler XML name each action type.
 */
using System;
using System.DirectoryServices.Protocols;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace ADReportingLib.Management.Actions
{
    /// <summary>
    /// A management action on one directory object
    /// </summary>
    [XmlInclude(typeof(EnableAction)), XmlInclude(typeof(DisableAction)), XmlInclude(typeof(DeleteAction)),
     XmlInclude(typeof(MoveAction)), XmlInclude(typeof(AddToGroupAction)), XmlInclude(typeof(RemoveFromGroupAction)),
     XmlInclude(typeof(RemoveFromAllGroupsAction)), XmlInclude(typeof(SetExpiryDateAction))]
    public abstract class Action
    {
        /// <summary>
        /// Value of the disabled bit in userAccountControl; for example, 512 | 2 gives 514.
        /// </summary>
        protected const int AccountDisable = 2;

        public abstract void Execute(LdapConnection connection, string dn);

        protected static string[] ReadValues(LdapConnection connection, string dn, string attribute)
        {
            // A base-scope search returns only the object itself, so Entries[0] is that object;
            // asking for just this attribute keeps the reply to that one value set.
            var response = (SearchResponse)connection.SendRequest(new SearchRequest(dn, "(objectClass=*)", SearchScope.Base, attribute));
            var values = response.Entries[0].Attributes[attribute];
            // An attribute with no values is absent from the entry, so the result is an empty
            // array rather than null.
            return values == null ? new string[0] : (string[])values.GetValues(typeof(string));
        }

        protected static void Modify(LdapConnection connection, string dn, string attribute, DirectoryAttributeOperation operation, string value)
        {
            connection.SendRequest(new ModifyRequest(dn, operation, attribute, value));
        }

        protected static void SetAccountDisabled(LdapConnection connection, string dn, bool disabled)
        {
            var userAccountControl = int.Parse(ReadValues(connection, dn, "userAccountControl")[0]);
            // Worked example: with disabled false, 514 & ~2 gives 512; with disabled true, 512 | 2
            // gives 514. All other bits are kept as read.
            userAccountControl = disabled ? userAccountControl | AccountDisable : userAccountControl & ~AccountDisable;
            Modify(connection, dn, "userAccountControl", DirectoryAttributeOperation.Replace, userAccountControl.ToString());
        }
    }

    public class EnableAction : Action
    {
        public override void Execute(LdapConnection connection, string dn)
        {
            SetAccountDisabled(connection, dn, false);
        }
    }

    public class DisableAction : Action
    {
        public override void Execute(LdapConnection connection, string dn)
        {
            SetAccountDisabled(connection, dn, true);
        }
    }

    public class DeleteAction : Action
    {
        public override void Execute(LdapConnection connection, string dn)
        {
            connection.SendRequest(new DeleteRequest(dn));
        }
    }

    public class MoveAction : Action
    {
        public string DestinationOU { get; set; }

        public override void Execute(LdapConnection connection, string dn)
        {
            // Takes the leading RDN up to the first unescaped comma, treating each backslash pair
            // as a whole. From CN=Room\, A,OU=Old,DC=corp it gives CN=Room\, A.
            var rdn = Regex.Match(dn, @"^(?:\\.|[^,])+").Value;
            // The RDN is kept, so the object keeps its name and only its parent changes to
            // DestinationOU.
            connection.SendRequest(new ModifyDNRequest(dn, DestinationOU, rdn));
        }
    }

    public class AddToGroupAction : Action
    {
        public string GroupDN { get; set; }

        public override void Execute(LdapConnection connection, string dn)
        {
            // Membership is stored on the group, so the group entry gains the object's DN as a
            // member value.
            Modify(connection, GroupDN, "member", DirectoryAttributeOperation.Add, dn);
        }
    }

    public class RemoveFromGroupAction : Action
    {
        public string GroupDN { get; set; }

        public override void Execute(LdapConnection connection, string dn)
        {
            Modify(connection, GroupDN, "member", DirectoryAttributeOperation.Delete, dn);
        }
    }

    public class RemoveFromAllGroupsAction : Action
    {
        public override void Execute(LdapConnection connection, string dn)
        {
            // memberOf is read from the object, and each listed group then drops the object from
            // member. An exception stops the loop, so any remaining groups are left unchanged.
            foreach (var groupDN in ReadValues(connection, dn, "memberOf"))
            {
                Modify(connection, groupDN, "member", DirectoryAttributeOperation.Delete, dn);
            }
        }
    }

    public class SetExpiryDateAction : Action
    {
        public DateTime ExpiryDate { get; set; }

        public override void Execute(LdapConnection connection, string dn)
        {
            // accountExpires takes a Windows file time; ToFileTime converts a local or unspecified
            // time to UTC before counting ticks.
            Modify(connection, dn, "accountExpires", DirectoryAttributeOperation.Replace, ExpiryDate.ToFileTime().ToString());
        }
    }
}
