/*
 * Wraps a backup service as a scheduled task: Run starts an asynchronous backup only when the
 * license check passes, Status mirrors the service state, and recovery is unsupported.
 */
using System;

using PELDEBEX.Library.Schedule;

namespace PELDEBEX.ServerCluster.Personal.Backup
{
	public class BackupAdapter : ITask<BackupConfiguration>
	{
		private readonly IBackupBiz _backupBiz;

		public BackupAdapter(IBackupBiz backupBiz)
		{
			_backupBiz = backupBiz;
		}

		#region ITask 成员

		/// <summary>
		/// Converts by member name, so every backup state name must also exist in TaskStatus or
		/// Enum.Parse throws.
		/// </summary>
		public TaskStatus Status => (TaskStatus)Enum.Parse(
			typeof(TaskStatus), _backupBiz.GetState().Status.ToString());

		public bool RecoverRequired => false;

		public void Run(BackupConfiguration data)
		{
			if (Utils.HasFullBackupLicense())
				_backupBiz.BackupAsync(data);
		}

		public void Recover()
		{
			throw new NotSupportedException();
		}

		#endregion
	}
}
