/*
 * Holds a user's name, password and domain as a data contract; Login is built from them on each
 * read and is not serialized.
 */
using System.Runtime.Serialization;

namespace Top.Service.Common.Entities
{
    [DataContract]
    public class User
    {        
        [DataMember]
        public string Username { get; set; }        
        [DataMember]
        public string Password { get; set; }        
        [DataMember]
        public string Domain { get; set; }
        public string Login { get { return Domain + "\\" + Username; } }
        public User()
        {

        }
        public User(string username, string password, string domain)
        {
            Username = username;
            Password = password;
            Domain = domain;
        }
    }
}
