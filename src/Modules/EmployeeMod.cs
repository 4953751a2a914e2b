/*
 * Mirrors the UserInfoSearch JSON reply: numOfMatches counts this page, totalMatches all matching
 * users, and UserInfo lists each user's employeeNo, name and password.
 */
using System.Collections.Generic;

namespace ObreTia.Modules.EmployeeMod
{
    public class EmployeesList
    {
        public UserInfoSearch UserInfoSearch { get; set; }
    }

    public class UserInfoSearch
    {
        public int numOfMatches { get; set; }
        public int totalMatches { get; set; }
        public List<UserInfo> UserInfo { get; set; }
    }

    public class UserInfo
    {
        public string employeeNo { get; set; }
        public string name { get; set; }
        public string password { get; set; }
    }
}
