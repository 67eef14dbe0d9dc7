/*
 * Chooses the disk for each save by weighted round robin and looks disks up by name for reads. The
 * constructor computes the largest weight and the greatest common divisor of all weights. Each
 * call then advances a shared index and threshold under a lock, so one singleton instance can
 * serve concurrent requests.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace NorsaTia.Files.Services;

public class VirtualDiskLoadBalancer 
{
    private readonly int _maxWeight;
    private readonly int _gcd;
    private readonly List<VirtualDisk> _weightList;
    private readonly object _locker = new object();
    private int _currentIndex;
    private int _currentWeight;

    /// <summary>
    /// Initialize the weights from the list of virtual disks
    /// </summary>
    /// <param name="vdList">vdList</param>
    public VirtualDiskLoadBalancer(List<VirtualDisk> vdList)
    {
        _weightList = vdList;
        _currentIndex = -1;
        _currentWeight = 0;
        _maxWeight = GetMaxWeight(_weightList);
        // GetMaxGCD sorts the passed list in place by ascending weight, so later indexes follow
        // that sorted order; an empty list throws here.
        _gcd = GetMaxGCD(_weightList);
    }

    /// <summary>
    /// Use weighted round robin to get the next disk
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public VirtualDisk GetDisk()
    {
        lock (_locker)
        {
            // RoundRobin yields null only when every weight is zero, and the first disk is used in
            // that case.
            return RoundRobin() ?? _weightList[0];
        }
    }

    public VirtualDisk GetDisk(string name)
    {
        return _weightList.Find(w => w.Name == name);
    }

    /// <summary>
    /// Get the maximum common divisor
    /// </summary>
    private int GetMaxGCD(List<VirtualDisk> list)
    {
        list.Sort(new WeightCompare()); //First, sort it in ascending order
        int weight = _weightList[0].Weight;
        int max = 1;
        // Divisors are tried from 1 up to the smallest weight, so weights 20, 40 and 100 give 20;
        // a smallest weight of zero or less leaves the result at 1.
        for (int i = 1; i <= weight; i++)
        {
            var isCommonDivisor = true;
            foreach (var t in list)
            {
                if (t.Weight % i != 0)
                {
                    isCommonDivisor = false;
                    break;
                }
            }

            if (isCommonDivisor) { max = i; }
        }

        return max;
    }

    /// <summary>
    /// Determine the maximum weight
    /// </summary>
    private static int GetMaxWeight(List<VirtualDisk> list)
    {
        var max = 0;
        foreach (var t in list)
        {
            if (max < t.Weight)
            {
                max = t.Weight;
            }
        }
        return max;
    }

    /// <summary>
    /// Polling method
    /// </summary>
    private VirtualDisk RoundRobin()
    {
        while (true)
        {
            // The threshold drops by the gcd each time the index wraps to zero, and a disk is
            // returned once its weight meets the threshold. With weights 1, 2 and 3 (gcd 1, max
            // 3), successive calls pick the disks weighing 3, 2, 3, 1, 2 and 3.
            _currentIndex = (_currentIndex + 1) % _weightList.Count;
            if (_currentIndex == 0)
            {
                _currentWeight = _currentWeight - _gcd;
                if (0 >= _currentWeight)
                {
                    _currentWeight = _maxWeight;
                    if (_currentWeight == 0)
                        return null;
                }
            }

            if (_weightList[_currentIndex].Weight >= _currentWeight)
            {
                return _weightList[_currentIndex];
            }
        }
    }
}

/// <summary>
/// Custom weight comparer, in ascending order
/// </summary>
public class WeightCompare : IComparer<VirtualDisk>
{
    public int Compare(VirtualDisk x, VirtualDisk y)
    {
        return x.Weight - y.Weight;
    }
}
