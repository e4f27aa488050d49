/*
 * Typed CollectionBase list of MailItem entries; Copy replaces its contents with the other
 * container's references, so both containers share the same MailItem objects.
 */
using System.Collections;

namespace ZallaDor.ClonetLib
{
	public class MailItemContainer : CollectionBase
	{
		public void Add(MailItem map)
		{
			List.Add(map);
		}
		
		public MailItem this[int index]
		{
			get { return (MailItem)List[index]; }
		}
		
		public void Copy(MailItemContainer data)
		{
			List.Clear();
			foreach(MailItem o in data)
				List.Add(o);
		}
	}
}
