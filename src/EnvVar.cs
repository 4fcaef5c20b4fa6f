namespace WelvaVel {
/// <summary>A variable set for GT7.exe when it starts (Settings' env= lines).</summary>
internal class EnvVar {
	public bool Enabled = true;
	public string Name = "";
	public string Value = "";
}
}
