/*
 * Carries the message that the ActivateError view shows when FyUserController.Activate fails.
 */
namespace Cyrebex.Feydra.UI.Areas.Feydra.Models.FyUser
{
    public class ActivateError
    {
        public string Message { get; set; }
    }
}
