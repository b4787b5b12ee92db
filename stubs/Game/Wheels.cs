// Stand-in for the game's wheel modules: the wheel base (its ground contact) and the landing
// gear's deployment (its position, 0 up to 1 down). Fields hold what the craft file or a test sets.

public class ModuleWheelBase : PartModule
{
    public bool isGrounded;
}

public class ModuleWheelDeployment : PartModule
{
    [KSPField] public float position;
    [KSPField] public bool shieldedCanDeploy;
}
