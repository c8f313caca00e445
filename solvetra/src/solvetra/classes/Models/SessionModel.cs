/*
 * Access token and login flag; BaseFormAutofiller ignores navigations while IsLogged is false.
 */
namespace solvetra.classes.Models
{
    public class SessionModel
    {
        public string AccessToken { get; set; }
        public bool IsLogged { get; set; }
    }
}
