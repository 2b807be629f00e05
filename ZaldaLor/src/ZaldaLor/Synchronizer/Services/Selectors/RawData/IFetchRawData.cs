using Newtonsoft.Json.Linq;

namespace ZaldaLor.Synchronizer.Services.Selectors.RawData
{
	public interface IFetchRawData
	{
		/// <summary>
		///     Downloads JSON from Jira Server and parses it as JToken structure.
		/// </summary>
		JContainer GetRawData();
	}
}
