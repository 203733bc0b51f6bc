/*
 * Distinguishes a dialpad call as direct, transfer or conference.
 */
namespace com.daldator.eqall.windows.Enums
{
	public enum DialpadCallType
	{
		Direct,
		Transfer,
		Conference
	}
}
