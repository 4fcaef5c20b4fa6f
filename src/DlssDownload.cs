using System;

namespace WelvaVel {
    static class DlssDownload {
        public static int Install(string dir, Action<string> progress) { throw new NotImplementedException("issue 7"); }
    }
}
