// Stand-ins for the tables through which the plugins' own code hides its strings and constants.
// They decode nothing: every string is empty and every constant is zero.
public static class StringTable
{
    public static string Lookup(int id) => string.Empty;
}

public static class ConstantTable
{
    public static int GetInt32(int id) => 0;
}

public static class StringResolver
{
    public static string GetString(int id) => string.Empty;
}

public static class ConstantPool
{
    public static int GetInt(int id) => 0;
}
