/*
 * Three IOException subtypes carrying only a message, so callers can catch broadly or per case.
 */
namespace ZalvaRel;

public class AuthException : IOException
{
    public AuthException(string msg) : base(msg) { }
}

public class GoneException : IOException
{
    public GoneException(string msg) : base(msg) { }
}

public class QuotaException : IOException
{
    public QuotaException(string msg) : base(msg) { }
}
