// A small in-memory stand-in for a MongoDB server (mongod), for the tests and the example web app. It is not
// MongoDB: it speaks the wire protocol (OP_QUERY for the first hello, OP_MSG for the rest) and answers only the
// commands that the library and its tests send, keeping databases and collections in memory until it ends.
// The bson package reads and writes BSON; the mingo package matches, sorts, updates and aggregates.
// Start: node stubs/mongod/server.js [port]   (port 27017 unless one is given)
'use strict';
const net = require('net');
const { BSON, Long, ObjectId } = require('bson');
const mingo = require('mingo');

const port = Number(process.argv[2] || 27017);
const databases = new Map();
let connections = 0;
let responses = 0;

// A collection of a database; reads of one that does not exist see an empty one, writes create it.
function collection(db, name, create = true) {
  if (!databases.has(db)) databases.set(db, new Map());
  const collections = databases.get(db);
  const found = collections.get(name) ?? { documents: [], indexes: [{ v: 2, key: { _id: 1 }, name: '_id_' }] };
  if (create) collections.set(name, found);
  return found;
}

const clone = (document) => BSON.deserialize(BSON.serialize(document));
const cursor = (db, name, batch) => ({ cursor: { firstBatch: batch, id: Long.ZERO, ns: `${db}.${name}` } });
const isReplacement = (update) => !Object.keys(update).some((key) => key.startsWith('$'));
const isOperators = (value) => value?.constructor === Object && Object.keys(value).some((key) => key.startsWith('$'));

// The equality fields of a filter (top level and under $and), which seed the document that an upsert inserts.
function equalities(filter, fields = {}) {
  for (const [key, value] of Object.entries(filter ?? {})) {
    if (key === '$and') value.forEach((part) => equalities(part, fields));
    else if (key.startsWith('$') || value instanceof RegExp) continue;
    else if (!isOperators(value)) fields[key] = value;
    else if ('$eq' in value) fields[key] = value.$eq;
  }
  return fields;
}

// Applies an update (operators or a replacement that keeps the _id) to a stored document; $setOnInsert is only
// applied by upsert. Returns the stored document and whether it changed.
function apply(found, document, update) {
  const before = BSON.serialize(document);
  if (isReplacement(update)) {
    const replaced = { ...update, _id: document._id };
    found.documents[found.documents.indexOf(document)] = replaced;
    document = replaced;
  } else {
    const { $setOnInsert, ...operators } = update;
    mingo.update(document, operators);
  }
  return { document, modified: !before.equals(BSON.serialize(document)) };
}

function upsert(found, filter, update) {
  const { _id, ...seeded } = equalities(filter);
  let document;
  if (isReplacement(update)) {
    document = { _id, ...update };
  } else {
    const { $setOnInsert = {}, ...operators } = update;
    const { _id: insertedId = _id, ...onInsert } = $setOnInsert;
    document = { _id: insertedId };
    mingo.update(document, { $set: { ...seeded, ...onInsert } });
    mingo.update(document, operators);
  }
  if (document._id === undefined) document._id = new ObjectId();
  found.documents.push(document);
  return document;
}

const commands = {
  hello: (db, command, socket) => ({
    helloOk: true, ismaster: true, isWritablePrimary: true,
    maxBsonObjectSize: 16 * 1024 * 1024, maxMessageSizeBytes: 48000000, maxWriteBatchSize: 100000,
    localTime: new Date(), logicalSessionTimeoutMinutes: 30, connectionId: socket.id,
    minWireVersion: 0, maxWireVersion: 21, readOnly: false,
  }),
  ping: () => ({}),
  endSessions: () => ({}),

  find(db, command) {
    const projection = command.projection && Object.keys(command.projection).length ? command.projection : undefined;
    let found = mingo.find(collection(db, command.find, false).documents, command.filter ?? {}, projection);
    if (command.sort) found = found.sort(command.sort);
    if (command.skip) found = found.skip(command.skip);
    if (command.limit) found = found.limit(Math.abs(command.limit));
    return cursor(db, command.find, found.all());
  },
  aggregate(db, command) {
    return cursor(db, command.aggregate, mingo.aggregate(collection(db, command.aggregate, false).documents, command.pipeline));
  },
  count(db, command) {
    const matched = mingo.find(collection(db, command.count, false).documents, command.query ?? {}).all().length;
    const n = Math.max(0, matched - (command.skip ?? 0));
    return { n: command.limit ? Math.min(n, Math.abs(command.limit)) : n };
  },
  distinct(db, command) {
    const values = new Map();
    for (const document of mingo.find(collection(db, command.distinct, false).documents, command.query ?? {}).all()) {
      const value = command.key.split('.').reduce((part, key) => part?.[key], document);
      for (const item of Array.isArray(value) ? value : [value]) {
        if (item !== undefined) values.set(BSON.serialize({ item }).toString('hex'), item);
      }
    }
    return { values: [...values.values()] };
  },

  insert(db, command) {
    const found = collection(db, command.insert);
    for (const document of command.documents) found.documents.push(document._id === undefined ? { _id: new ObjectId(), ...document } : document);
    return { n: command.documents.length };
  },
  update(db, command) {
    const found = collection(db, command.update);
    let n = 0, nModified = 0;
    const upserted = [];
    command.updates.forEach(({ q, u, multi, upsert: isUpsert }, index) => {
      const matches = mingo.find(found.documents, q ?? {}).all();
      if (matches.length === 0 && isUpsert) {
        upserted.push({ index, _id: upsert(found, q, u)._id });
        n++;
      }
      for (const document of multi ? matches : matches.slice(0, 1)) {
        n++;
        if (apply(found, document, u).modified) nModified++;
      }
    });
    return upserted.length ? { n, nModified, upserted } : { n, nModified };
  },
  delete(db, command) {
    const found = collection(db, command.delete);
    let n = 0;
    for (const { q, limit } of command.deletes) {
      const matches = mingo.find(found.documents, q ?? {}).all();
      for (const document of limit === 1 ? matches.slice(0, 1) : matches) {
        found.documents.splice(found.documents.indexOf(document), 1);
        n++;
      }
    }
    return { n };
  },
  findAndModify(db, command) {
    const found = collection(db, command.findAndModify);
    let matches = mingo.find(found.documents, command.query ?? {});
    if (command.sort) matches = matches.sort(command.sort);
    const [document] = matches.limit(1).all();
    if (command.remove) {
      if (document) found.documents.splice(found.documents.indexOf(document), 1);
      return { lastErrorObject: { n: document ? 1 : 0 }, value: document ?? null };
    }
    if (!document) {
      if (!command.upsert) return { lastErrorObject: { n: 0, updatedExisting: false }, value: null };
      const inserted = upsert(found, command.query, command.update);
      return { lastErrorObject: { n: 1, updatedExisting: false, upserted: inserted._id }, value: command.new ? inserted : null };
    }
    const before = clone(document);
    const after = apply(found, document, command.update).document;
    return { lastErrorObject: { n: 1, updatedExisting: true }, value: command.new ? after : before };
  },

  createIndexes(db, command) {
    const created = !databases.get(db)?.has(command.createIndexes);
    const found = collection(db, command.createIndexes);
    const before = found.indexes.length;
    for (const index of command.indexes) {
      if (!found.indexes.some((existing) => existing.name === index.name)) found.indexes.push({ v: 2, ...index });
    }
    return { createdCollectionAutomatically: created, numIndexesBefore: before, numIndexesAfter: found.indexes.length };
  },
  listIndexes(db, command) {
    return cursor(db, command.listIndexes, collection(db, command.listIndexes, false).indexes);
  },
  listCollections(db, command) {
    const names = [...(databases.get(db)?.keys() ?? [])];
    const items = names.map((name) => (command.nameOnly ? { name, type: 'collection' } : { name, type: 'collection', options: {}, info: { readOnly: false } }));
    return cursor(db, '$cmd.listCollections', mingo.find(items, command.filter ?? {}).all());
  },
};
commands.isMaster = commands.ismaster = commands.hello;

function run(db, command, socket) {
  const name = Object.keys(command)[0];
  if (!commands[name]) return { ok: 0, errmsg: `no such command: '${name}'`, code: 59, codeName: 'CommandNotFound' };
  try {
    return { ...commands[name](db, command, socket), ok: 1 };
  } catch (error) {
    return { ok: 0, errmsg: error.message, code: 8, codeName: 'UnknownError' };
  }
}

function send(socket, responseTo, opCode, body) {
  const header = Buffer.alloc(16);
  header.writeInt32LE(16 + body.length, 0);
  header.writeInt32LE(++responses, 4);
  header.writeInt32LE(responseTo, 8);
  header.writeInt32LE(opCode, 12);
  socket.write(Buffer.concat([header, body]));
}

const readDocument = (message, offset) => BSON.deserialize(message.subarray(offset, offset + message.readInt32LE(offset)));
const serialize = (document) => BSON.serialize(document, { ignoreUndefined: true });

function handle(socket, message) {
  const requestId = message.readInt32LE(4);
  const opCode = message.readInt32LE(12);
  if (opCode === 2004) {
    // OP_QUERY: flags, full collection name, skip, return count, query; answered with OP_REPLY.
    const nameEnd = message.indexOf(0, 20);
    const db = message.toString('utf8', 20, nameEnd).split('.')[0];
    const reply = Buffer.alloc(20);
    reply.writeInt32LE(1, 16);
    send(socket, requestId, 1, Buffer.concat([reply, serialize(run(db, readDocument(message, nameEnd + 9), socket))]));
  } else if (opCode === 2013) {
    // OP_MSG: flag bits, then a body section (kind 0) and document sequences (kind 1).
    const flags = message.readUInt32LE(16);
    const end = message.length - (flags & 1 ? 4 : 0);
    let body = {};
    const sequences = {};
    for (let offset = 20; offset < end;) {
      const kind = message[offset++];
      const size = message.readInt32LE(offset);
      if (kind === 0) {
        body = readDocument(message, offset);
      } else {
        const nameEnd = message.indexOf(0, offset + 4);
        const documents = [];
        for (let at = nameEnd + 1; at < offset + size; at += message.readInt32LE(at)) documents.push(readDocument(message, at));
        sequences[message.toString('utf8', offset + 4, nameEnd)] = documents;
      }
      offset += size;
    }
    const response = run(body.$db, { ...body, ...sequences }, socket);
    if (!(flags & 2)) send(socket, requestId, 2013, Buffer.concat([Buffer.alloc(5), serialize(response)]));
  }
}

function connect(socket) {
  socket.id = ++connections;
  let pending = Buffer.alloc(0);
  socket.on('data', (chunk) => {
    pending = Buffer.concat([pending, chunk]);
    while (pending.length >= 4 && pending.length >= pending.readInt32LE(0)) {
      const length = pending.readInt32LE(0);
      handle(socket, pending.subarray(0, length));
      pending = pending.subarray(length);
    }
  });
  socket.on('error', () => socket.destroy());
}

net.createServer(connect).listen(port, '127.0.0.1', () => console.log(`mongod stand-in listening on localhost:${port}`));
net.createServer(connect).on('error', () => {}).listen(port, '::1');
