/*
 * Holds PDF document information entries in one Hashtable keyed by name. The named properties read
 * and write fixed keys, and Info and getMetaData expose that same table. Reading a key that was
 * never set returns null.
 */
using System.Collections;
using System.IO; 

using System.Xml.Serialization;


namespace ZaldaRex
{
	class MetaData
	{
	///
	// Private properties
	///

   private Hashtable info = new Hashtable();



	///
	/// Public Properties 
	///
	public Hashtable Info
	{
		get
		{
			return info;
		}
		set
		{
			info = value;
		}
	}

	public string Author
	{
		get
		{
			return (string)info["Author"]; 
		}
		set
		{
			// Hashtable.Add throws ArgumentException when the key is already present, so each
			// property can be set only once per table unless Info is replaced.
			info.Add("Author", value);
		}
	}

	public string Title
	{
		get
		{
			return (string)info["Title"]; 
		}
		set
		{
			info.Add("Title", value);
		}
	}

	public string Subject
	{
		get
		{
			return (string)info["Subject"]; 
		}
		set
		{
			info.Add("Subject", value);
		}
	}

	public string Keywords
	{
		get
		{
			return (string)info["Keywords"]; 
		}
		set
		{
			info.Add("Keywords", value);
		}
	}

	public string Producer
	{
		get
		{
			return (string)info["Producer"]; 
		}
		set
		{
			info.Add("Producer", value);
		}
	}
	
	public string Creator
	{
		get
		{
			return (string)info["Creator"]; 
		}
		set
		{
			info.Add("Creator", value);
		}
	}
	///
	// Public Methods
	///
	public Hashtable getMetaData()
	{
		return this.info; 
	
	}

	public byte[] getStreamedMetaData()
	{
		MemoryStream metaDataMemoryStream = new MemoryStream();
		return metaDataMemoryStream.ToArray();
	}
}
}
