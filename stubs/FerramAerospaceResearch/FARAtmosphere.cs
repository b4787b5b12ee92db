// Stand-in for the FAR mod's atmosphere hook: whether another mod has put its own atmosphere in
// place of the game's (that mod, or a test, sets it).
namespace FerramAerospaceResearch
{
    public static class FARAtmosphere
    {
        public static bool IsCustom { get; set; }
    }
}
