/*
 * Uploads log text as one HTTP POST to the request's url, with the request id appended to its
 * path. Both overloads return an unsuccessful result for empty input instead of throwing. Both
 * throw when no url is given, and they count only a 200 OK response as success, passing the
 * response body back as the description.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.TallaRel.LogSender.Helpers;
using Brarovo.Front.Api.TallaRel.LogSender.Models;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.TallaRel.LogSender.Senders.Text
{
	internal class DashboarServiceLogTextSender : DashboardServiceLogSenderBase, ILogTextSender
	{
		public async Task<LogSendResult> SendTextByRequest(string text, string requestId, GetLogTextFromPluginRequestData requestData)
		{
			if (requestData is null)
			{
				throw new ArgumentNullException(nameof(requestData));
			}
			if (string.IsNullOrEmpty(text))
			{
				return new LogSendResult(false, "No data to send", null, null);
			}

			string loadLogUrl = requestData.url;
			if (string.IsNullOrEmpty(loadLogUrl))
			{
				throw new ArgumentException("Url to download log is not defined");
			}

			// Throwing here is caught by the provider's loop and logged as this sender's failure.
			Uri uploadUri = UriHelper.CombineUri(loadLogUrl: loadLogUrl, extendedPath: requestId.ToString());
			HttpResponseMessage response = await UploadTextToUriAsync(text, uploadUri);
			string responseMessage = await response.Content.ReadAsStringAsync();

			return new LogSendResult(response.StatusCode == HttpStatusCode.OK, responseMessage, null, null);
		}


		/// <summary>
		/// StreamContent posts from the stream's current position, so the caller must rewind it
		/// first; the provider does this before every sender.
		/// </summary>
		public async Task<LogSendResult> SendTextByRequest(MemoryStream stream, string requestId, GetLogTextFromPluginRequestData requestData)
		{
			if (requestData is null)
			{
				throw new ArgumentNullException(nameof(requestData));
			}
			if (stream is null || stream.Length == 0)
			{
				return new LogSendResult(false, "No data to send", null, null);
			}

			string loadLogUrl = requestData.url;
			if (string.IsNullOrEmpty(loadLogUrl))
			{
				throw new ArgumentException("Url to download log is not defined");
			}

			Uri uploadUri = UriHelper.CombineUri(loadLogUrl: loadLogUrl, extendedPath: requestId);
			HttpResponseMessage response = await UploadTextToUriAsync(stream, uploadUri);
			string responseMessage = await response.Content.ReadAsStringAsync();

			return new LogSendResult(response.StatusCode == HttpStatusCode.OK, responseMessage, null, null);
		}

		private async Task<HttpResponseMessage> UploadTextToUriAsync(string text, Uri uploadUri)
		{
			// A new client is created and disposed for each upload. PostAsync buffers the response
			// body by default, so the caller can still read it after the client is gone.
			using (HttpClient httpClient = new HttpClient())
			{
				var content = new StringContent(text, Encoding.UTF8);
				content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("text/plain");
				return await httpClient.PostAsync(uploadUri, content);
			}
		}

		private async Task<HttpResponseMessage> UploadTextToUriAsync(MemoryStream data, Uri uploadUri)
		{
			using (HttpClient httpClient = new HttpClient())
			{
				// Sent without an explicit content type, unlike the string overload.
				var content = new StreamContent(data);
				return await httpClient.PostAsync(uploadUri, content);
			}
		}
	}
}
