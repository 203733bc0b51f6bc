/*
 * Every key but KeyNone, which is -1, has its ASCII character code as its value; for example, Key0
 * is 48 for '0' and Key9 is 57, so a cast to char gives the dialed symbol.
 */
namespace com.daldator.eqall.windows.Model
{
	public enum DialpadKey
	{
		DialpadKey_KeyNone = -1,
		DialpadKey_Key0 = 48,
		DialpadKey_Key1 = 49,
		DialpadKey_Key2 = 50,
		DialpadKey_Key3 = 51,
		DialpadKey_Key4 = 52,
		DialpadKey_Key5 = 53,
		DialpadKey_Key6 = 54,
		DialpadKey_Key7 = 55,
		DialpadKey_Key8 = 56,
		DialpadKey_Key9 = 57,
		DialpadKey_KeyStar = 42, //'*'
		DialpadKey_KeyPound = 35, //'#'
		DialpadKey_Plus = 43 // '+'
	}
}
