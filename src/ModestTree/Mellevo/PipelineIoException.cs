/*
 * An IOException that also records the name of the file involved; the message and inner exception
 * go to the base class.
 */
using System.IO;

namespace ModestTree.Mellevo
{
	public class PipelineIoException : IOException
	{
		string _fileName;

		public string FileName 
		{
			get 
			{
				return _fileName;
			}
			set 
			{
				_fileName = value;
			}
		}

		public PipelineIoException(string fileName, string message, IOException innerException)
			: base(message, innerException)
		{
			_fileName = fileName;
		}
	}
}
