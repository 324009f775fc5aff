/*
 * Chooses connection strings for read-write splitting: writes use the master string, while reads
 * use a slave picked by the configured load-balancing strategy. Reads fall back to the master when
 * splitting is disabled or no slaves are listed. The constructor checks the options only when
 * Enabled is true, so a disabled configuration may leave both strings unset. The round-robin
 * counter is shared by every call on one instance and is guarded by a lock.
 */
using System;
using System.Linq;

namespace EasilyFramework.EntityFrameworkCore.ReadWriteSplitting;

/// <summary>
/// EF Core 默认连接字符串解析器
/// </summary>
public class DefaultEfCoreConnectionStringResolver : IEfCoreConnectionStringResolver
{
    private readonly EfCoreReadWriteSplittingOptions _options;
    /// <summary>
    /// Position of the next round-robin pick; reset to 0 once it passes 10000.
    /// </summary>
    private int _roundRobinIndex = 0;
    private readonly object _lock = new();
    /// <summary>
    /// Random.Shared is safe for concurrent use, so random picks need no lock.
    /// </summary>
    private readonly Random _random = Random.Shared;
    
    public DefaultEfCoreConnectionStringResolver(EfCoreReadWriteSplittingOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        
        // 验证配置
        if (_options.Enabled)
        {
            if (string.IsNullOrWhiteSpace(_options.MasterConnectionString))
            {
                throw new InvalidOperationException("读写分离已启用，但未配置主库连接字符串");
            }
            
            // Rejects a null list as well as an empty one when splitting is enabled.
            if (_options.SlaveConnectionStrings == null || _options.SlaveConnectionStrings.Count == 0)
            {
                throw new InvalidOperationException("读写分离已启用，但未配置从库连接字符串");
            }
        }
    }

    public string GetMasterConnectionString()
    {
        if (string.IsNullOrWhiteSpace(_options.MasterConnectionString))
        {
            throw new InvalidOperationException("未配置主库连接字符串");
        }
        return _options.MasterConnectionString;
    }

    public string GetSlaveConnectionString()
    {
        // Same condition as IsEnabled, so callers that check IsEnabled see the same fallback.
        if (!_options.Enabled || _options.SlaveConnectionStrings.Count == 0)
        {
            return GetMasterConnectionString();
        }

        // 如果只有一个从库，直接返回
        if (_options.SlaveConnectionStrings.Count == 1)
        {
            return _options.SlaveConnectionStrings[0];
        }

        // 根据负载均衡策略选择从库
        return _options.LoadBalancingStrategy switch
        {
            LoadBalancingStrategy.Random => GetRandomSlave(),
            LoadBalancingStrategy.RoundRobin => GetRoundRobinSlave(),
            _ => GetRandomSlave()
        };
    }

    /// <summary>
    /// True only when reads would actually go to a slave rather than the master.
    /// </summary>
    public bool IsEnabled()
    {
        return _options.Enabled && _options.SlaveConnectionStrings.Count > 0;
    }

    private string GetRandomSlave()
    {
        var index = _random.Next(0, _options.SlaveConnectionStrings.Count);
        return _options.SlaveConnectionStrings[index];
    }

    private string GetRoundRobinSlave()
    {
        lock (_lock)
        {
            // With 3 slaves the counter values 0, 1, 2, 3 pick slaves 0, 1, 2, 0; counter 10000
            // picks slave 1, then the reset makes the next pick slave 0.
            var index = _roundRobinIndex % _options.SlaveConnectionStrings.Count;
            _roundRobinIndex++;
            
            // 防止整数溢出
            if (_roundRobinIndex > 10000)
            {
                _roundRobinIndex = 0;
            }
            
            return _options.SlaveConnectionStrings[index];
        }
    }
}
