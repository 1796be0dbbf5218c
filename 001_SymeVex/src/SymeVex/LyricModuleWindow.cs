/*
 * A ModuleWindow subclass whose SetupUI override builds nothing.
 */
using SymeVex.ModularSystem;
using UnityEngine.UI;

namespace SymeVex {

public class LyricModuleWindow : ModuleWindow
{
    public override void SetupUI()
    {
    }

}

}
