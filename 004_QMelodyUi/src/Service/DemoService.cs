/*
 * Chooses a demo exporter by the runtime type of the config and runs its export. A config with no
 * matching demo makes Export return false instead of throwing.
 */
using QMelody.Ui.Demo;
using QMelody.Ui.Demo.Config;

namespace QMelody.Ui.Service
{
    class DemoService
    {
        public bool Export(IDemoConfig demoConfig)
        {
            IDemo? demo = GetDemo(demoConfig);
            return demo?.Export(demoConfig) ?? false;
        }

        IDemo? GetDemo(IDemoConfig demoConfig)
        {
            return demoConfig switch
            {
                Ny5ADemoConfig => new Ny5ADemo(),
                Ny5BcDemoConfig => new Ny5BcDemo(),
                _ => null,
            };
        }
    }

}
