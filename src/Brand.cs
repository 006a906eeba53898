namespace Melsavan.Connector
{
	public static class Brand
	{
		public const string Name = "QuataTec";
		/// <summary>
		/// Updates.Current is bound to this value and sent in the update request's user agent; as a
		/// const, it is copied into callers when they compile.
		/// </summary>
		public const string Version = "1.0.2";
		public const string Author = "Marco Bianchi";
		public const string Publisher = "Marco Bianchi by Melsavan3000";
		public const string Website = "https://www.melsavan3000.example";
		public const string WebsiteLabel = "www.melsavan3000.example";
		public const string Email = "info@melsavan3000.example";
		public const string Pec = "pec@melsavan3000.example";
		public const string Copyright = "© 2026 Marco Bianchi by Melsavan3000 — www.melsavan3000.example";
		public const string Description = "Progettato e realizzato da Marco Bianchi by Melsavan3000. Stampa condivisa di etichette prodotto e magazzino. www.melsavan3000.example | info@melsavan3000.example | PEC: pec@melsavan3000.example";
	}
}
