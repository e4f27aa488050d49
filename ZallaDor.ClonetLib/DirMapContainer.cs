/*
 * Typed CollectionBase list of DirMap entries; Copy replaces its contents with the other
 * container's references, so both containers share the same DirMap objects.
 */
using System.Collections;

namespace ZallaDor.ClonetLib
{
	public class DirMapContainer : CollectionBase
	{
		public void Add(DirMap map)
		{
			List.Add(map);
		}
		
		public DirMap this[int index]
		{
			get { return (DirMap) List[index]; }
		}
		
		public void Copy(DirMapContainer data)
		{
			List.Clear();
			foreach(DirMap o in data)
				List.Add(o);
		}
	}
}
