/*
 * Keeps one process-wide set of active errors, each a pair of module id and error id, guarded by a
 * lock. UpdateError logs only on a transition. Raising an error already in the set, or clearing
 * one that is not in it, does nothing. This lets a monitor report the same state on every scan
 * without repeating log lines.
 */
using System.Collections.Generic;
using UniLib.Logger;

namespace UniLib.Common
{
    /// <summary>
    /// 保存当前发生的错误（模块ID + 错误ID），每次发生和清除各记一次日志。
    /// </summary>
    public class ErrorHandler
    {
        private static readonly ErrorHandler _instance = new ErrorHandler();
        private readonly HashSet<(uint, uint)> _errors = new HashSet<(uint, uint)>();

        public static ErrorHandler GetInstance()
        {
            return _instance;
        }
        public void UpdateError(uint moduleId, uint errorId, bool isError)
        {
            lock (_errors)
            {
                if (isError && _errors.Add((moduleId, errorId)))
                {
                    Log.Error($"Error {moduleId}-{errorId} raised");
                }
                else if (!isError && _errors.Remove((moduleId, errorId)))
                {
                    Log.Info($"Error {moduleId}-{errorId} cleared");
                }
            }
        }
        public bool IsError(uint moduleId, uint errorId)
        {
            lock (_errors)
            {
                return _errors.Contains((moduleId, errorId));
            }
        }
    }
}
