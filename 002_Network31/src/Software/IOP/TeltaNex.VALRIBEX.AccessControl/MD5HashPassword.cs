using System;

namespace TELTANEX.VALRIBEX.AccessControl
{
  /// <summary>
  /// A password kept as its MD5 hash (16 bytes), as users, roles and devices hold it.
  /// Hashing, the empty test and the compare are AccessControlInfo's.
  /// </summary>
  [Serializable]
  public class MD5HashPassword
  {
    public static string EMPTY_PASSWORD = string.Empty;

    private byte[] _passwordHash;

    public MD5HashPassword()
    {
      _passwordHash = EmptyPassword;
    }

    public MD5HashPassword(string password)
    {
      SetPassword(password);
    }

    public MD5HashPassword(byte[] hash)
    {
      SetPassword(hash);
    }

    /// <summary>
    /// The hash of no password: sixteen zero bytes, as SASession keeps it.
    /// </summary>
    public static byte[] EmptyPassword
    {
      // A new array on every call, so a caller may change the result without touching any other
      // password.
      get { return new byte[16]; }
    }

    public byte[] PasswordHash
    {
      get { return _passwordHash; }
      set { SetPassword(value); }
    }

    public void SetPassword(string password)
    {
      _passwordHash = hashPassword(password);
    }

    public void SetPassword(byte[] hash)
    {
      // Clones the array, so later changes to the caller's array do not reach this hash; null
      // becomes the empty hash.
      _passwordHash = (hash == null) ? EmptyPassword : (byte[])hash.Clone();
    }

    public bool CompareHash(byte[] hash)
    {
      // The length test must come first: AreEqual compares only hash.Length bytes, so without it a
      // shorter hash that matches a prefix would pass.
      return hash != null && hash.Length == _passwordHash.Length && AreEqual(_passwordHash, hash, hash.Length);
    }

    public static byte[] hashPassword(string password)
    {
      return AccessControlInfo.hashPassword(password);
    }

    public static bool IsEmpty(byte[] hash)
    {
      return AccessControlInfo.CheckForEmptyPassword(hash);
    }

    public static bool AreEqual(byte[] a, byte[] b, int len)
    {
      return AccessControlInfo.AreTwoMemoryBlocksSameUpToLen(a, b, len);
    }

    public static bool operator ==(MD5HashPassword a, MD5HashPassword b)
    {
      // Two nulls are equal; a null and a non-null are not.
      if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
        return ReferenceEquals(a, b);
      return a.CompareHash(b._passwordHash);
    }

    public static bool operator !=(MD5HashPassword a, MD5HashPassword b)
    {
      return !(a == b);
    }

    public override bool Equals(object obj)
    {
      return this == (obj as MD5HashPassword);
    }

    public override int GetHashCode()
    {
      // Uses only the first byte, which keeps equal hashes giving equal codes.
      return _passwordHash.Length == 0 ? 0 : _passwordHash[0];
    }
  }
}
