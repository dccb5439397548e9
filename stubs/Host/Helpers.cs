// Stand-in for the host's shared helper extensions that the plugins call.
namespace Finkit.ManicTime.Shared.Helpers
{
    public static class StringExtensions
    {
        public static bool IsAnyOfIgnoringCase(this string value, params string[] candidates)
            => candidates.Any(c => string.Equals(value, c, StringComparison.OrdinalIgnoreCase));
    }
}
