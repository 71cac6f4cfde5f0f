/*
 * Extends TileTag with its own nodes list, which hides the inherited one, and with catalog ids.
 */
using System;
using System.Collections.Generic;

namespace Prilatix
{
	public class RequestCatalogTag : TileTag
	{
		public List<RequestCatalogTag> nodes { get; set; }
		public List<Int32> request_catalog_id { get; set; }
	}
	public class RequestCatalogTagItem : RequestCatalogTag
	{
	}
}
