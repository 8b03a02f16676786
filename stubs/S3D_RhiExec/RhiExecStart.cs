// Stand-in for the Rhino Installer Engine (part of McNeel Rhinoceros, which can't be had here):
// it installs nothing and prints the version and the arguments it was given.
using System;

namespace S3D_RhiExec
{
    public class RhiExecStart
    {
        public void RhinoInstall(int rhinoVersion, string[] args)
        {
            Console.WriteLine($"RhinoInstall {rhinoVersion}: {string.Join(" ", args)}");
        }
    }
}
