/*
 * Supplies an IDemo implementation whose Export takes any IDemoConfig object.
 */
using System;
using QMelody.Ui.Demo.Config;

namespace QMelody.Ui.Demo
{
    internal class Ny5ADemo : IDemo
    {
        public bool Export(IDemoConfig demoConfig)
        {
            throw new NotImplementedException();
        }
    }
}
