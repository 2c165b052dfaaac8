// Stand-in for Unity ML-Agents, which can't run here: no trainer or model runs, so every decision
// comes from the agent's own Heuristic, as with ML-Agents' heuristic-only behaviour. Only the
// members this project calls.
using System.Collections.Generic;
using UnityEngine;
using Unity.MLAgents.Actuators;
using Unity.MLAgents.Policies;
using Unity.MLAgents.Sensors;

namespace Unity.MLAgents.Sensors
{
    public class VectorSensor
    {
        public readonly List<float> observations = new List<float>();

        public void AddObservation(float observation)
        {
            observations.Add(observation);
        }
    }
}

namespace Unity.MLAgents.Actuators
{
    public struct ActionSegment<T> where T : struct
    {
        private readonly T[] array;

        public ActionSegment(T[] array)
        {
            this.array = array;
        }

        public int Length => array.Length;

        public T this[int index]
        {
            get => array[index];
            set => array[index] = value;
        }
    }

    public readonly struct ActionBuffers
    {
        public ActionBuffers(int[] discreteActions)
        {
            DiscreteActions = new ActionSegment<int>(discreteActions);
        }

        public ActionSegment<int> DiscreteActions { get; }
    }

    public interface IDiscreteActionMask
    {
        void SetActionEnabled(int branch, int actionIndex, bool isEnabled);
    }

    public struct ActionSpec
    {
        public int[] BranchSizes;

        public static ActionSpec MakeDiscrete(params int[] branchSizes)
        {
            return new ActionSpec { BranchSizes = branchSizes };
        }
    }
}

namespace Unity.MLAgents.Policies
{
    public class BrainParameters
    {
        public ActionSpec ActionSpec;
    }

    public class BehaviorParameters : MonoBehaviour
    {
        public BrainParameters BrainParameters = new BrainParameters();
    }
}

namespace Unity.MLAgents
{
    public abstract class Agent : MonoBehaviour
    {
        private float cumulativeReward;
        private bool decisionRequested;
        private int requestFrame;

        public int CompletedEpisodes { get; private set; }

        public virtual void Initialize()
        {
        }

        public virtual void OnEpisodeBegin()
        {
        }

        public virtual void CollectObservations(VectorSensor sensor)
        {
        }

        public virtual void WriteDiscreteActionMask(IDiscreteActionMask actionMask)
        {
        }

        public virtual void OnActionReceived(ActionBuffers actions)
        {
        }

        public virtual void Heuristic(in ActionBuffers actionsOut)
        {
        }

        // A decision asked for in one frame is taken in the next frame's FixedUpdate.
        public void RequestDecision()
        {
            if (!decisionRequested)
            {
                decisionRequested = true;
                requestFrame = Engine.frameCount;
            }
        }

        public void AddReward(float increment)
        {
            cumulativeReward += increment;
        }

        public float GetCumulativeReward()
        {
            return cumulativeReward;
        }

        public void EndEpisode()
        {
            CompletedEpisodes++;
            // Unlike ML-Agents' EndEpisode, this stub writes a log line with the episode count and
            // reward, and the tests read rewards from that line.
            Debug.Log($"[Agent] {gameObject.name} episode {CompletedEpisodes} ended, cumulative reward {cumulativeReward:F3}");
            cumulativeReward = 0f;
            OnEpisodeBegin();
        }

        private void Start()
        {
            Initialize();
            OnEpisodeBegin();
        }

        private void FixedUpdate()
        {
            if (!decisionRequested || requestFrame >= Engine.frameCount)
            {
                return;
            }
            decisionRequested = false;
            int episode = CompletedEpisodes;
            // The observations are collected into a fresh sensor and then thrown away here,
            // because no model reads them.
            CollectObservations(new VectorSensor());
            WriteDiscreteActionMask(new HeuristicActionMask());
            // An episode that ended while the mask was written drops this decision.
            if (CompletedEpisodes != episode)
            {
                return;
            }
            var actions = new ActionBuffers(new int[GetComponent<BehaviorParameters>().BrainParameters.ActionSpec.BranchSizes.Length]);
            Heuristic(in actions);
            OnActionReceived(actions);
        }

        // Heuristic decisions take no notice of the mask, as in ML-Agents; only a model would read it.
        private class HeuristicActionMask : IDiscreteActionMask
        {
            public void SetActionEnabled(int branch, int actionIndex, bool isEnabled)
            {
            }
        }
    }
}
