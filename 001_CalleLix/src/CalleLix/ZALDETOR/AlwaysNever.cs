/*
 * Three setting-choice enums; the first member of each is zero, the default.
 */
namespace CalleLix.ZALDETOR
{
	public enum AlwaysNever { Never, Always }
	public enum AlwaysNeverAutomatic { Never, Always, Automatic }
	public enum AutomaticManual { Automatic, Manual }
}
