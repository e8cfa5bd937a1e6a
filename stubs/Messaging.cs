// Stand-in for the framework's Sage.Messaging assembly, which can't be had. It reads its own
// small response XML:
// <Responses><Success Id="row1"><ReturnParam Name="UserResponse">Stop</ReturnParam></Success></Responses>
using System.Collections.Generic;
using System.Xml;

namespace Sage.Messaging
{
	public class MessageResponseCollection
	{
		readonly MessageResponseList _successes = new MessageResponseList();

		public MessageResponseCollection(string xml)
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml(xml);
			foreach(XmlElement success in document.SelectNodes("/Responses/Success"))
				_successes.Add(new MessageResponse(success));
		}

		public int SuccessCount
		{
			get { return _successes.Count; }
		}

		public MessageResponseList Successes
		{
			get { return _successes; }
		}
	}

	public class MessageResponseList : List<MessageResponse>
	{
		/// <summary>Returns null when no response has the id.</summary>
		public MessageResponse Find(string id)
		{
			return Find(response => response.Id == id);
		}
	}

	public class MessageResponse
	{
		readonly ReturnParamList _returnParams = new ReturnParamList();

		internal MessageResponse(XmlElement element)
		{
			Id = element.GetAttribute("Id");
			foreach(XmlElement param in element.SelectNodes("ReturnParam"))
				_returnParams.Add(new ReturnParam(param.GetAttribute("Name"), param.InnerText));
		}

		public string Id { get; private set; }

		public ReturnParamList ReturnParams
		{
			get { return _returnParams; }
		}
	}

	public class ReturnParamList : List<ReturnParam>
	{
		/// <summary>Returns null when no parameter has the name.</summary>
		public ReturnParam Find(string name)
		{
			return Find(param => param.Name == name);
		}
	}

	public class ReturnParam
	{
		public ReturnParam(string name, string text)
		{
			Name = name;
			Text = text;
		}

		public string Name { get; private set; }
		public string Text { get; private set; }
	}
}
