/*
 * Two navigation bar styles: Default with value 0 and UserInformationPage with value 1.
 */
namespace One
{
    public enum NavigationBarStyleEnm
    {
        Default,
        UserInformationPage
    }
}
