// Stand-in for the LaunchDarkly SDK: LaunchDarkly.Client (the user a flag client evaluates for).

namespace LaunchDarkly.Client
{
    public class User
    {
        private User(string key, string email, bool anonymous)
        {
            Key = key;
            Email = email;
            Anonymous = anonymous;
        }

        public string Key { get; }

        public string Email { get; }

        public bool Anonymous { get; }

        public static IUserBuilder Builder(string key)
        {
            return new UserBuilder(key);
        }

        private class UserBuilder : IUserBuilder
        {
            private readonly string key;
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

            // No flag is evaluated against custom attributes offline.
            public IUserBuilder Custom(string name, object value)
            {
                // The name and value are dropped, unlike the SDK's builder, which stores them as
                // custom attributes on the user that Build returns.
                return this;
            }

            public User Build()
            {
                return new User(key, email, anonymous);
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
