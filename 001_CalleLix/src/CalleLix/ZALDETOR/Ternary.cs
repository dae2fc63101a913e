/*
 * Invalid is zero, so default(Ternary) equals Invalid, as do Unknown and Undefined.
 */
namespace CalleLix.ZALDETOR
{
	public enum Ternary { Invalid, True, False, Unknown = Invalid, Undefined = Invalid, Yes = True, No = False, One = True }
}
