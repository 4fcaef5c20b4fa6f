using System;

namespace WelvaVel {
    static class Updater {
        public static string InstalledVersion(string root) { return null; }

        public static void CleanUp(string root) { }

        public static void MaybeCheck(LoaderForm form) { }
    }
}
