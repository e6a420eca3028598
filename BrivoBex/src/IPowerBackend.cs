using System.Collections.Generic;

namespace BrivoBex
{
    // Windows' power schemes; Game On, the diagnostics and PowerService share it.
    internal interface IPowerBackend
    {
        List<PowerPlan> Plans();
        string ActiveId();
        void SetActive(string id);
    }
}
