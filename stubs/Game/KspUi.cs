// Stand-in for the game's UI screens namespace (KSP.UI.Screens): the stage manager's list.
namespace KSP.UI.Screens
{
    public static class StageManager
    {
        public static int CurrentStage;
    }
}
