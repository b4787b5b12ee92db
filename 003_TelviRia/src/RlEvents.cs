namespace TelviRia
{
    // The RAILS watch's game-event handlers: a time-warp rate change, a vessel going on rails
    // (packed) and coming off them, each passed on to BratenoAddon. RlSubscribe adds one
    // instance's methods and RlDetach removes the same ones.
    public class RlEvents
    {
        public void OnRate() { BratenoAddon.RlOnRate(); }
        public void OnPack(Vessel v) { BratenoAddon.RlOnPack(v); }
        public void OnUnpack(Vessel v) { BratenoAddon.RlOnUnpack(v); }
    }
}
