namespace Backup.Api
{
	public class FilePart
	{
		public FilePart()
		{

		}
		/// <summary>
		/// Id of file
		/// </summary>
		public long FileId { get; set; }

		/// <summary>
		/// Start position of block
		/// </summary>
		public long StartPosition { get; set; }

		/// <summary>
		/// End position of block
		/// </summary>
		public long EndPosition { get; set; }

		/// <summary>
		/// Compression mode block is compressed with 
		/// </summary>
		public CompressionMode Compression { get; set; }

		/// <summary>
		/// Block size in bytes as EndPosition minus StartPosition; for example, 100 to 250 gives
		/// 150.
		/// </summary>
		public int Length { get { return (int)(EndPosition - StartPosition); } }
	}

}
