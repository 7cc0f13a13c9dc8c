/*
 * A device record with a numeric id, a token and a required, renamable name. Equality and hashing
 * use only the token and the name; Id is ignored.
 */
using System;


namespace Elmerio.Node
{
    public class Thing : IThing, IEquatable<Thing>
    {
        public Thing(int id, string token, string name)
        {
            if (name is null) throw new ArgumentNullException(nameof(name));

            Id = id;
            Token = token;
            Name = name;
        }

        public virtual void UpdateThingName(string newName)
        {
            if (newName is null) throw new ArgumentNullException(nameof(newName));
            this.Name = newName;
        }

        public int Id { get; }
        public string Token { get; }
        public string Name { get; protected set; }

        public override string ToString()
        {
            return $"{Token}:{Name}";
        }

        public bool Equals(Thing other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;
            return string.Equals(Token, other.Token) && string.Equals(Name, other.Name);
        }


        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Equality requires the exact runtime type, so a subclass instance never equals a
            // plain Thing through this overload, although Equals(Thing) has no such check.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((Thing)obj);
        }

        public override int GetHashCode()
        {
            // The hash includes the mutable name, so renaming a Thing that is held as a dictionary
            // or set key leaves it stored under its old hash.
            return ((Token != null ? Token.GetHashCode() : 0) * 397) ^ (Name != null ? Name.GetHashCode() : 0);
        }
    }
}
