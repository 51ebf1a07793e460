/*
 * Holds a part's id and creation time; both are set only through internal setters, and ToString
 * shows the creation time.
 */
using System;

namespace Backup.Api
{
	public class BackupPart
	{
		public BackupPart()
		{

		}
		private int m_id;
		/// <summary>
		/// Id of this part
		/// </summary>
		public int Id { get { return m_id; } }
		internal void SetId(int value) { m_id = value; }

		/// <summary>
		/// Creation time
		/// </summary>
		private DateTime m_created;
		public DateTime Created { get { return m_created; } }
		internal void SetCreated(DateTime value) { m_created = value; }



		public override string ToString()
		{
			return this.Created.ToString();
		}
	}
}
