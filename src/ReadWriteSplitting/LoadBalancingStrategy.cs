/*
 * Lists the two balancing modes: a random pick or round-robin rotation.
 */
namespace EasilyFramework.EntityFrameworkCore.ReadWriteSplitting;

public enum LoadBalancingStrategy
{
    Random,
    RoundRobin
}
