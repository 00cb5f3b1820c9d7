// The tempo estimate of src/wwwroot/js/eq.js on click tracks made here, like the stand-in's media:
// 30 ms sine clicks, the downbeat an octave higher, 22.05 kHz mono.
import { test } from 'node:test';
import assert from 'node:assert/strict';
import { createRequire } from 'node:module';

const { estimateBpm } = createRequire(import.meta.url)('../../src/wwwroot/js/eq.js');
const RATE = 22050;

function clicks(bpm, seconds, rate = RATE) {
  const pcm = new Float32Array(rate * seconds), beat = 60 / bpm * rate;
  for (let k = 0; k * beat < pcm.length; k++) {
    const start = Math.round(k * beat), hz = k % 4 ? 1000 : 2000;
    for (let i = 0; i < 0.03 * rate && start + i < pcm.length; i++)
      pcm[start + i] = 0.5 * Math.sin(2 * Math.PI * hz * i / rate) * (1 - i / (0.03 * rate));
  }
  return pcm;
}

test('click tracks give their tempo', () => {
  for (const bpm of [90, 100, 120, 128, 140]) {
    const got = estimateBpm(clicks(bpm, 20), RATE);
    assert.ok(Math.abs(got - bpm) <= 1, `${bpm} BPM estimated as ${got}`);
  }
  // The live detection hears 8 s at the context's rate.
  assert.ok(Math.abs(estimateBpm(clicks(128, 8, 48000), 48000) - 128) <= 1);
});

test('no beat or too little audio gives null', () => {
  const tone = hz => new Float32Array(RATE * 10).map((_, i) => 0.25 * Math.sin(2 * Math.PI * hz * i / RATE));
  const chord = tone(261.6).map((v, i) => v + 0.25 * Math.sin(2 * Math.PI * 329.6 * i / RATE));
  let seed = 1;
  const noise = new Float32Array(RATE * 10).map(() => ((seed = seed * 16807 % 2147483647) / 2147483647 - 0.5) * 0.4);
  assert.equal(estimateBpm(tone(440), RATE), null);
  assert.equal(estimateBpm(chord, RATE), null);
  assert.equal(estimateBpm(noise, RATE), null);
  assert.equal(estimateBpm(new Float32Array(RATE * 10), RATE), null);
  assert.equal(estimateBpm(clicks(120, 2), RATE), null);
});
