/*
 * Keeps Noah4User entries in a public list and finds the single user whose initials match exactly.
 */
using NoahSystemCS_SharedLib;

using System.Collections.Generic;
using System.Linq;

namespace NoahWebIntegration
{
    class Users
    {
        public List<Noah4User> list = new List<Noah4User>();

        public void Add(Noah4User u)
        {
            list.Add(u);
        }
        public Noah4User Find(string userInitials)
        {
            // Single throws unless exactly one user has these initials, so duplicate initials also
            // make lookup fail.
            return list.Single(u => (u.Initials == userInitials));
        }
    }
}
