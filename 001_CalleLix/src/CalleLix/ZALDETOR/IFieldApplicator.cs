/*
 * Contract for getting and setting named fields, with FieldNames listing them.
 */
namespace CalleLix.ZALDETOR
{
	public interface IFieldApplicator
	{
		bool FieldGet(string FieldName, out object Val);
		void FieldSet(string FieldName, object Val);
		string[] FieldNames {get;}
	}
}
