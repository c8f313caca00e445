/*
 * String constants for reporting a test outcome as passed or failed.
 */
namespace WelteTix.Enums
{
    public static class TestResponse
    {
        public const string PASSED = "TEST_PASSED";
        public const string FAIL = "TEST_FAIL";
    }
}
