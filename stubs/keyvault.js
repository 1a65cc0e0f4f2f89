// Stand-in for Azure Key Vault and its sign-in, for the tests and the example only: not the real
// services. An in-memory secret store behind bearer tokens that this process issues itself, and a
// plain client-credentials token endpoint. HTTPS on 127.0.0.1:8443 (vault: https://vault.localhost:8443/,
// sign-in: https://localhost:8443/<tenant>/oauth2/v2.0/token). Node built-in modules only.
// Usage: node stubs/keyvault.js <folder holding key.pem and cert.pem>
'use strict';
const https = require('https');
const fs = require('fs');
const path = require('path');
const crypto = require('crypto');

const certDir = process.argv[2];
const port = 8443;
// The challenge names this tenant; AZURE_TENANT_ID in the App.config files must be the same.
const tenant = 'garverio-local';
const secrets = new Map();
const tokens = new Set();

function send(res, status, body, headers) {
  res.writeHead(status, Object.assign({ 'Content-Type': 'application/json' }, headers));
  res.end(body === undefined ? '' : JSON.stringify(body));
}

function issueToken(req, res, body) {
  const form = new URLSearchParams(body);
  if (form.get('grant_type') !== 'client_credentials' || !form.get('client_id') || !form.get('client_secret')) {
    return send(res, 400, { error: 'invalid_request', error_description: 'client_credentials with client_id and client_secret expected' });
  }
  const token = crypto.randomBytes(24).toString('hex');
  tokens.add(token);
  send(res, 200, { token_type: 'Bearer', expires_in: 3600, access_token: token });
}

function secretBundle(req, name) {
  const secret = secrets.get(name);
  return {
    value: secret.value,
    id: `https://${req.headers.host}/secrets/${name}/${secret.version}`,
    attributes: { enabled: true, created: secret.created, updated: secret.updated, recoveryLevel: 'Purgeable' }
  };
}

function handleSecret(req, res, name, body) {
  const auth = req.headers.authorization || '';
  if (!auth.startsWith('Bearer ') || !tokens.has(auth.slice(7))) {
    return send(res, 401, { error: { code: 'Unauthorized', message: 'A bearer token is required.' } }, {
      'WWW-Authenticate': `Bearer authorization="https://localhost:${port}/${tenant}", resource="https://localhost"`
    });
  }
  if (!/^[0-9a-zA-Z-]{1,127}$/.test(name)) {
    return send(res, 400, { error: { code: 'BadParameter', message: 'Secret names hold only letters, digits and dashes.' } });
  }
  if (req.method === 'PUT') {
    let value;
    try { value = JSON.parse(body).value; } catch (e) { value = undefined; }
    if (typeof value !== 'string') {
      return send(res, 400, { error: { code: 'BadParameter', message: 'A string value is required.' } });
    }
    const now = Math.floor(Date.now() / 1000);
    const old = secrets.get(name);
    secrets.set(name, { value, version: crypto.randomBytes(16).toString('hex'), created: old ? old.created : now, updated: now });
    return send(res, 200, secretBundle(req, name));
  }
  if (req.method === 'GET') {
    if (!secrets.has(name)) {
      return send(res, 404, { error: { code: 'SecretNotFound', message: `A secret with (name/id) ${name} was not found in this key vault.` } });
    }
    return send(res, 200, secretBundle(req, name));
  }
  send(res, 405, { error: { code: 'BadRequest', message: `${req.method} is not supported.` } });
}

const server = https.createServer({
  key: fs.readFileSync(path.join(certDir, 'key.pem')),
  cert: fs.readFileSync(path.join(certDir, 'cert.pem'))
}, (req, res) => {
  let body = '';
  req.on('data', chunk => { body += chunk; });
  req.on('end', () => {
    const parts = new URL(req.url, 'https://localhost').pathname.split('/').filter(Boolean);
    if (req.method === 'POST' && parts.length === 4 && parts.slice(1).join('/') === 'oauth2/v2.0/token') {
      return issueToken(req, res, body);
    }
    if (parts[0] === 'secrets' && parts.length >= 2) {
      return handleSecret(req, res, decodeURIComponent(parts[1]), body);
    }
    send(res, 404, { error: { code: 'NotFound', message: `${req.method} ${req.url} is not served here.` } });
  });
});

server.listen(port, '127.0.0.1', () => console.log(`Key Vault stand-in on https://127.0.0.1:${port}/`));
