// Stand-in for the LaunchDarkly SDK: LaunchDarkly.Client (the user a flag client evaluates for).
using System.Collections.Generic;

namespace LaunchDarkly.Client
{
    public class User
    {
        private User(string key, string email, bool anonymous, IReadOnlyDictionary<string, object> custom)
        {
            Key = key;
            Email = email;
            Anonymous = anonymous;
            Custom = custom;
        }

        public string Key { get; }

        public string Email { get; }

        public bool Anonymous { get; }

        public IReadOnlyDictionary<string, object> Custom { get; }

        public static IUserBuilder Builder(string key)
        {
            return new UserBuilder(key);
        }

        private class UserBuilder : IUserBuilder
        {
            private readonly string key;
            private readonly Dictionary<string, object> custom = new Dictionary<string, object>();
            private string email;
            private bool anonymous;

            public UserBuilder(string key)
            {
                this.key = key;
            }

            public IUserBuilder Email(string email)
            {
                this.email = email;
                return this;
            }

            public IUserBuilder Anonymous(bool anonymous)
            {
                this.anonymous = anonymous;
                return this;
            }

            public IUserBuilder Custom(string name, object value)
            {
                custom[name] = value;
                return this;
            }

            public User Build()
            {
                return new User(key, email, anonymous, new Dictionary<string, object>(custom));
            }
        }
    }

    public interface IUserBuilder
    {
        IUserBuilder Email(string email);

        IUserBuilder Anonymous(bool anonymous);

        IUserBuilder Custom(string name, object value);

        User Build();
    }
}
